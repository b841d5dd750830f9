/*
 * Handles the client's POST requests. A client first registers a public key through CheckKeys,
 * then signs its Accounts, PlaceOrder and CancelOrder requests with the matching private key.
 * Placing and cancelling orders changes a list of working orders and queues bits for the
 * heartbeat, which the client drains by polling HeartBeat with the last batch id it saw. State
 * shared by all requests sits in static fields that AppHost.Configure sets; writes during key
 * registration, and every use of Orders and HeartBeat, take _lock.
 */
using System;
using System.Collections.Generic;
using ServiceStack;
using ServiceStack.ServiceInterface;
using TradeMatic;

namespace NativeService
{
    public class NativeServices : Service
    {
        public static Settings Settings;
        public static HeartBeatResponse HeartBeat;
        public static List<NativeOrder> Orders;
        public static string PublicKey;
        public static CryptBall CryptBall;
        private static object _lock = new object();

        /// <summary>
        /// Gives null when signature verifies data under cryptBall, else the reason text that
        /// callers return as Status; an exception from the check becomes such a text too.
        /// </summary>
        private static string CheckSignature(CryptBall cryptBall, string data, string signature)
        {
            if (cryptBall == null)
            {
                return "No public key is registered";
            }
            try
            {
                if (cryptBall.VerifySign(data, signature))
                {
                    return null;
                }
                return "The signature does not match";
            }
            catch (Exception e)
            {
                return "The signature is not valid: " + e.Message;
            }
        }

        /// <summary>
        /// The test message must be a signature of the public key text itself. A key that fails to
        /// load or verify returns early with keysState as the response starts it, which the tests
        /// read as KeysFailed. After key A is registered, a valid key B gives KeysNoMatch and A
        /// again gives KeysOK.
        /// </summary>
        public CheckKeysResponse Post(CheckKeys request)
        {
            CheckKeysResponse response = new CheckKeysResponse();
            CryptBall cryptBall;
            try
            {
                cryptBall = new CryptBall(request.PublicKey);
            }
            catch (Exception e)
            {
                response.Status = "PublicKey does not load: " + e.Message;
                return response;
            }
            response.Status = CheckSignature(cryptBall, request.PublicKey, request.TestMessage);
            if (response.Status != null)
            {
                return response;
            }
            // Checking and setting under one lock lets only one of two racing first registrations
            // win.
            lock (_lock)
            {
                if (CryptBall == null)
                {
                    PublicKey = request.PublicKey;
                    CryptBall = cryptBall;
                    response.keysState = KeysState.KeysCreated;
                }
                else if (PublicKey == request.PublicKey)
                {
                    response.keysState = KeysState.KeysOK;
                }
                else
                {
                    response.keysState = KeysState.KeysNoMatch;
                }
            }
            return response;
        }

        public AccountsResponse Post(Accounts request)
        {
            AccountsResponse response = new AccountsResponse();
            // The signed data is the registered public key text.
            response.Status = CheckSignature(CryptBall, PublicKey, request.Signature);
            response.Success = response.Status == null;
            if (response.Success)
            {
                response.Accounts = Settings.Accounts;
                // Orders and heartbeat go out as a new list and a new HeartBeatResponse built
                // under the lock.
                lock (_lock)
                {
                    response.Orders = new List<NativeOrder>(Orders);
                    response.heartBeat = new HeartBeatResponse(HeartBeat);
                }
            }
            return response;
        }

        /// <summary>
        /// Parameters and Instruments come straight from the settings and check no signature.
        /// </summary>
        public ParametersResponse Post(Parameters request)
        {
            ParametersResponse response = new ParametersResponse(Settings.Params);
            response.HeartBeatInterval = Settings.HeartBeatInterval;
            return response;
        }

        public List<SymbolInfo> Post(Instruments request)
        {
            return Settings.Instruments;
        }

        public Response Post(PlaceOrder request)
        {
            // The signature must cover the order's JSON exactly as ToJson renders it.
            string status = CheckSignature(CryptBall, request.order.ToJson(), request.Signature);
            if (status != null)
            {
                return new Response(false, status);
            }
            Bit bit = new Bit(respType.OrderSubmit);
            bit.SetValue(bitValue.ClOrdId, request.order.ClOrdID);
            bit.SetValue(bitValue.AccountNumber, request.order.AccountNumber);
            bit.SetValue(bitValue.Symbol, request.order.MarketCode);
            bit.SetValue(bitValue.Price, request.order.Price);
            bit.SetValue(bitValue.Quantity, request.order.Shares);
            bit.SetValue(bitValue.DateTime, request.order.OrderDate);
            // The order and its OrderSubmit bit change together under one lock, so readers see
            // both or neither; a repeated ClOrdID adds a second entry.
            lock (_lock)
            {
                Orders.Add(request.order);
                HeartBeat.Add(bit);
            }
            return new Response(true);
        }

        public Response Post(CancelOrder request)
        {
            string status = CheckSignature(CryptBall, request.order.ToJson(), request.Signature);
            // The signature covers request.order only, so the cancel must name that order's
            // ClOrdID; a null cancelOrder is refused the same way.
            if (status == null && (request.cancelOrder == null || request.cancelOrder.OrigClOrdID != request.order.ClOrdID))
            {
                status = "The cancel is not for the signed order";
            }
            if (status != null)
            {
                return new Response(false, status);
            }
            lock (_lock)
            {
                // Only the first working order with that id is removed; cancelling it again finds
                // none.
                int index = Orders.FindIndex((NativeOrder order) => order.ClOrdID == request.cancelOrder.OrigClOrdID);
                if (index < 0)
                {
                    return new Response(false, "No working order " + request.cancelOrder.OrigClOrdID);
                }
                Orders.RemoveAt(index);
                Bit bit = new Bit(respType.OrderCancelSubmit);
                bit.SetValue(bitValue.ClOrdId, request.cancelOrder.OrigClOrdID);
                bit.SetValue(bitValue.DateTime, request.cancelOrder.OrderDate);
                HeartBeat.Add(bit);
            }
            return new Response(true);
        }

        public ListOfOrders Post(GetOrders request)
        {
            ListOfOrders list = new ListOfOrders();
            lock (_lock)
            {
                foreach (NativeOrder order in Orders)
                {
                    // Dates compare by UTC calendar day, and only the Date part of the ByDate
                    // bounds counts, both inclusive: an order at noon UTC on day D matches
                    // StartDate = EndDate = D. A mode other than these three selects nothing.
                    DateTime date = order.OrderDate.ToUniversalTime().Date;
                    if (request.Mode == GetOrdersMode.All
                        || (request.Mode == GetOrdersMode.Today && date == DateTime.UtcNow.Date)
                        || (request.Mode == GetOrdersMode.ByDate && date >= request.StartDate.Date && date <= request.EndDate.Date))
                    {
                        list.NativeOrders.Add(order);
                        list.Orders.Add(order.ClOrdID);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// When lastid equals the current id, the client holds the last batch, so the queued bits
        /// become the new batch and the id advances; any other lastid gets the previous batch
        /// again. On a fresh host, lastid 0 yields id 1 with the queued bits, 0 again repeats them,
        /// and 1 takes the next batch.
        /// </summary>
        public HeartBeatResponse Post(HeartBeat request)
        {
            lock (_lock)
            {
                if (request.lastid == HeartBeat.id)
                {
                    HeartBeat.SetBitsAndClearQueue();
                    HeartBeat.IncrementId();
                }
                return new HeartBeatResponse(HeartBeat);
            }
        }

        /// <summary>
        /// Queues a Disconnect bit for the next batch; no signature is asked.
        /// </summary>
        public Response Post(Disconnect request)
        {
            Bit bit = new Bit(respType.Disconnect);
            bit.SetValue(bitValue.Message, "Disconnected");
            lock (_lock)
            {
                HeartBeat.Add(bit);
            }
            return new Response(true);
        }
    }
}
