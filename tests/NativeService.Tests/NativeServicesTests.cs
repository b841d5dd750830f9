/*
 * Runs each scenario against a live host over HTTP. xUnit makes a new instance per test, so the
 * constructor starts a fresh AppHost on a free loopback port, and Dispose stops it. Because
 * Configure clears keys, orders and the heartbeat, each test starts from empty state. Requests go
 * through Post, which sends the DTO as JSON with the basic-auth header built from settings.json
 * and fails the test on any non-success status. Most tests register the shared key pair first,
 * since signed requests fail without it.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using ServiceStack;
using ServiceStack.Text;
using TradeMatic;
using Xunit;

namespace NativeService.Tests
{
    public class NativeServicesTests : IDisposable
    {
        /// <summary>
        /// Read from the test's working directory; the tests rely on it listing at least two
        /// accounts and two instruments, the second of each being futures.
        /// </summary>
        private Settings settings = Settings.Load("settings.json");
        private AppHost appHost;
        private HttpClient client = new HttpClient();
        private RSAKeyPair keys = CryptProvider.CreatePublicAndPrivateKeyPair();

        public NativeServicesTests()
        {
            // Binding port 0 makes the system pick a free port; the listener is stopped so the
            // host can take that number.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            settings.Url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            appHost = new AppHost(settings);
            appHost.Init();
            appHost.Start(settings.Url);
            client.BaseAddress = new Uri(settings.Url);
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(settings.UserName + ":" + settings.Password)));
        }

        public void Dispose()
        {
            appHost.Stop();
        }

        private T Post<T>(string route, object request)
        {
            // Serializes by the runtime type so every field of the DTO is sent, not only those of
            // object.
            HttpResponseMessage response = client.PostAsync(route, new StringContent(JsonSerializer.SerializeToString(request, request.GetType()))).Result;
            response.EnsureSuccessStatusCode();
            return JsonSerializer.DeserializeFromString<T>(response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// Sends publicKey with a signature of that same text made by signer, which is what
        /// Post(CheckKeys) verifies.
        /// </summary>
        private CheckKeysResponse SendKeys(RSAKeyPair signer, string publicKey)
        {
            CheckKeys request = new CheckKeys();
            request.PublicKey = publicKey;
            request.TestMessage = CryptProvider.Sign(publicKey, signer);
            return Post<CheckKeysResponse>("checkkeys", request);
        }

        /// <summary>
        /// Places a buy limit order with the given id and date and asserts it is accepted exactly
        /// when signed by the registered pair, so callers must register keys first.
        /// </summary>
        private NativeOrder Place(string clOrdId, DateTime orderDate, RSAKeyPair signer)
        {
            NativeOrder order = new NativeOrder(NativeSymbolsTests.MakeOrder(TradeType.BUY, OrderType.LIMIT, SecurityType.STK));
            order.ClOrdID = clOrdId;
            order.OrderDate = orderDate;
            Assert.Equal(signer == keys, Post<Response>("placeorder", new PlaceOrder(order, CryptProvider.Sign(order.ToJson(), signer))).Success);
            return order;
        }

        private HeartBeatResponse Beat(long lastid)
        {
            HeartBeat request = new HeartBeat();
            request.lastid = lastid;
            return Post<HeartBeatResponse>("heartbeat", request);
        }

        private List<string> GetOrders(GetOrdersMode mode, DateTime startDate, DateTime endDate)
        {
            GetOrders request = new GetOrders();
            request.Mode = mode;
            request.StartDate = startDate;
            request.EndDate = endDate;
            return Post<ListOfOrders>("getorders", request).Orders;
        }

        [Fact]
        public void CheckKeysRegistersTheFirstKeyAndKeepsIt()
        {
            RSAKeyPair other = CryptProvider.CreatePublicAndPrivateKeyPair();

            // Trace: a text that won't load or verify fails; a valid key signed by the wrong pair
            // fails and registers nothing; the first good key is created; another good key then no
            // longer matches; the first one again is OK.
            Assert.Equal(KeysState.KeysFailed, SendKeys(keys, "not a key").keysState);
            Assert.Equal(KeysState.KeysFailed, SendKeys(other, keys.PublicKey).keysState);
            Assert.Equal(KeysState.KeysCreated, SendKeys(keys, keys.PublicKey).keysState);
            Assert.Equal(KeysState.KeysNoMatch, SendKeys(other, other.PublicKey).keysState);
            Assert.Equal(KeysState.KeysOK, SendKeys(keys, keys.PublicKey).keysState);
        }

        [Fact]
        public void AccountsNeedTheRegisteredKeysSignature()
        {
            Accounts request = new Accounts();
            request.Signature = CryptProvider.Sign(keys.PublicKey, keys);
            // Before any key is registered, the same signature is refused.
            Assert.False(Post<AccountsResponse>("accounts", request).Success);

            SendKeys(keys, keys.PublicKey);
            Place("1", DateTime.UtcNow, keys);
            AccountsResponse response = Post<AccountsResponse>("accounts", request);
            Assert.True(response.Success);
            Assert.Equal(SecurityType.FUT, response.Accounts[1].AccountType);
            Assert.Equal(settings.Accounts[1].AccountNumber, response.Accounts[1].AccountNumber);
            Assert.Equal("1", response.Orders[0].ClOrdID);

            // A signature over other text, or one that is not Base64, is refused.
            request.Signature = CryptProvider.Sign("other", keys);
            Assert.False(Post<AccountsResponse>("accounts", request).Success);
            request.Signature = "not Base64";
            Assert.False(Post<AccountsResponse>("accounts", request).Success);
        }

        [Fact]
        public void ParametersAndInstrumentsComeFromTheSettings()
        {
            ParametersResponse parameters = Post<ParametersResponse>("parameters", new Parameters());
            Assert.Equal(settings.HeartBeatInterval, parameters.HeartBeatInterval);
            Assert.Equal(settings.Params, parameters.Params);

            List<SymbolInfo> instruments = Post<List<SymbolInfo>>("instruments", new Instruments());
            Assert.Equal(settings.Instruments[1].MarketCode, instruments[1].MarketCode);
            Assert.Equal(SecurityType.FUT, instruments[1].SecurityType);
        }

        [Fact]
        public void PlacedOrderComesInTheNextBatchOnceAndAgainForAStaleLastId()
        {
            SendKeys(keys, keys.PublicKey);
            Place("1", DateTime.UtcNow, CryptProvider.CreatePublicAndPrivateKeyPair());
            Place("2", DateTime.UtcNow, keys);

            // Order 1, signed by an unregistered pair, was refused and queued nothing, so the
            // first batch holds only order 2, with MakeOrder's price 1.5.
            HeartBeatResponse batch = Beat(0);
            Assert.Equal(1, batch.id);
            Assert.Single(batch.bits);
            Assert.Equal(respType.OrderSubmit, batch.bits[0].Type);
            Assert.Equal("2", batch.bits[0].GetValue(bitValue.ClOrdId));
            Assert.Equal("1.5", batch.bits[0].GetValue(bitValue.Price));
            // lastid 0 is stale once the id has moved to 1, so the same batch comes back; lastid 1
            // takes the next, empty batch.
            Assert.Equal("2", Beat(0).bits[0].GetValue(bitValue.ClOrdId));
            Assert.Empty(Beat(1).bits);
        }

        [Fact]
        public void CancelOrderRemovesAWorkingOrderOnce()
        {
            SendKeys(keys, keys.PublicKey);
            NativeOrder order = Place("1", DateTime.UtcNow, keys);
            // The cancel names order 2, while the signature and, after the next line,
            // request.order belong to order 1, so it is refused.
            CancelOrder request = new CancelOrder(Place("2", DateTime.UtcNow, keys), CryptProvider.Sign(order.ToJson(), keys), DateTime.UtcNow);
            request.order = order;
            Assert.False(Post<Response>("cancelorder", request).Success);
            request.cancelOrder = null;
            Assert.False(Post<Response>("cancelorder", request).Success);
            request = new CancelOrder(order, request.Signature, DateTime.UtcNow);
            // Taking the submit bits now makes the cancel the first bit of the batch that Beat(1)
            // takes.
            Beat(0);

            Assert.True(Post<Response>("cancelorder", request).Success);
            Assert.Equal(respType.OrderCancelSubmit, Beat(1).bits[0].Type);
            Assert.Equal(new string[] { "2" }, GetOrders(GetOrdersMode.All, DateTime.MinValue, DateTime.MinValue));
            // The order is no longer working, so the second cancel fails.
            Assert.False(Post<Response>("cancelorder", request).Success);
        }

        [Fact]
        public void GetOrdersSelectsByMode()
        {
            SendKeys(keys, keys.PublicKey);
            // With both ByDate bounds on the past day of order old, only old matches, which shows
            // the bounds are inclusive; Today matches only the order placed now.
            Place("old", new DateTime(2026, 1, 10, 12, 0, 0, DateTimeKind.Utc), keys);
            Place("today", DateTime.UtcNow, keys);
            DateTime day = new DateTime(2026, 1, 10);

            Assert.Equal(new string[] { "old" }, GetOrders(GetOrdersMode.ByDate, day, day));
            Assert.Equal(new string[] { "old", "today" }, GetOrders(GetOrdersMode.All, day, day));
            Assert.Equal(new string[] { "today" }, GetOrders(GetOrdersMode.Today, day, day));
        }

        [Fact]
        public void DisconnectComesInTheNextBatch()
        {
            Assert.True(Post<Response>("disconnect", new Disconnect()).Success);
            // A fresh host's heartbeat id is 0, so lastid 0 takes the queue holding the Disconnect
            // bit.
            Assert.Equal(respType.Disconnect, Beat(0).bits[0].Type);
        }
    }
}
