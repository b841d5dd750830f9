/*
 * Checks the shared contract types without a host: signing and verifying with a key pair or with
 * the public key alone, how NativeOrder reads a platform Order, number text in Bit under another
 * culture, and that HeartBeatResponse loses no bit when adding and taking batches interleave.
 * MakeOrder also builds the orders that NativeServicesTests places.
 */
using System;
using System.Globalization;
using System.Threading;
using NativeService;
using TradeMatic;
using Xunit;

namespace NativeService.Tests
{
    public class NativeSymbolsTests
    {
        [Fact]
        public void SignaturesAreCheckedWithTheKeyPairAndThePublicKeyAlone()
        {
            RSAKeyPair keys = CryptProvider.CreatePublicAndPrivateKeyPair();
            string signature = CryptProvider.Sign("text", keys);

            Assert.True(CryptProvider.VerifySign("text", signature, keys));
            Assert.False(CryptProvider.VerifySign("texts", signature, keys));
            Assert.True(new CryptBall(keys.PublicKey).VerifySign("text", signature));
            // An RSA signature is as long as the key's modulus, so 256 bytes means a 2048-bit key.
            Assert.Equal(2048, Convert.FromBase64String(signature).Length * 8);
        }

        /// <summary>
        /// Builds a platform order with a fixed symbol and account, 10 shares at price 1.5 and the
        /// local current time; side, order type and security type vary.
        /// </summary>
        public static Order MakeOrder(TradeType alertType, OrderType orderType, SecurityType securityType)
        {
            Order order = new Order();
            order.Symbol = new Symbol();
            order.Symbol.SymbolInfo = new SymbolInfo();
            order.Symbol.SymbolInfo.MarketCode = "SBER";
            order.Symbol.SymbolInfo.ClassCode = "TQBR";
            order.Symbol.SymbolInfo.SecurityType = securityType;
            order.Account = new Account();
            order.Account.AccountNumber = "L01-00000F00";
            order.Shares = 10;
            order.Price = 1.5;
            order.OrderDate = DateTime.Now;
            order.AlertType = alertType;
            order.OrderType = orderType;
            return order;
        }

        [Fact]
        public void NativeOrderTakesSideLimitAndUtcDateFromTheOrder()
        {
            NativeOrder shortStock = new NativeOrder(MakeOrder(TradeType.SHORT, OrderType.MARKET, SecurityType.STK));
            NativeOrder sellFutures = new NativeOrder(MakeOrder(TradeType.SELL, OrderType.MARKET, SecurityType.FUT));

            // As asserted, a short counts as a buy, a market order on futures counts as a limit,
            // and the local OrderDate comes out as UTC.
            Assert.True(shortStock.isBuy);
            Assert.False(shortStock.isLimit);
            Assert.Equal(DateTimeKind.Utc, shortStock.OrderDate.Kind);
            Assert.False(sellFutures.isBuy);
            Assert.True(sellFutures.isLimit);
        }

        [Fact]
        public void BitStoresDoublesWithPointWhateverTheCulture()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // de-DE writes decimals with a comma, so reading back "1.5" shows Bit uses a point
            // regardless; the finally block restores the culture for other tests on this thread.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Bit bit = new Bit(respType.OrderSubmit);
                bit.SetValue(bitValue.Price, 1.5);

                Assert.Equal("1.5", bit.GetValue(bitValue.Price));
                Assert.Equal(1.5, bit.GetDouble(bitValue.Price));
                // A value never set reads as empty text and as 0.
                Assert.Equal("", bit.GetValue(bitValue.Quantity));
                Assert.Equal(0, bit.GetDouble(bitValue.Quantity));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void NoBitIsLostWhileTheBatchIsTaken()
        {
            HeartBeatResponse heartBeat = new HeartBeatResponse();
            // The adder fills the queue while this thread keeps taking batches; the last take
            // after it ends collects the rest, so the sum must equal every bit added.
            Thread adder = new Thread(() => { for (int i = 0; i < 100000; i++) { heartBeat.Add(new Bit()); } });
            int taken = 0;
            adder.Start();
            while (adder.IsAlive)
            {
                heartBeat.SetBitsAndClearQueue();
                taken += heartBeat.bits.Length;
            }
            heartBeat.SetBitsAndClearQueue();
            Assert.Equal(100000, taken + heartBeat.bits.Length);
        }
    }
}
