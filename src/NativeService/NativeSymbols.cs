/*
 * Creates RSA key pairs as XML strings and signs or verifies text with SHA1 and PKCS#1 v1.5, with
 * the signature carried as Base64. CryptProvider builds a new provider for every call. CryptBall
 * loads one key once and reuses it under a lock. The rest are ServiceStack request and response
 * types for the POST routes. HeartBeatResponse gathers Bit events in a concurrent queue and moves
 * them into an array. Bit stores string values and writes doubles in en-US format, so GetDouble
 * can read them back. NativeOrder copies a TradeMatic Order into flat fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TradeMatic;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Threading;
using System.Globalization;
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface;

namespace NativeService
{
    #region cryptography

    public class RSAKeyPair
    {
        public string PrivateKey { get; set; }
        public string PublicKey { get; set; }
    }

    public static class CryptProvider
    {
        /// <summary>
        /// Key size in bits, used when CreatePublicAndPrivateKeyPair gets -1 and when Sign and
        /// VerifySign build a provider. It is a mutable public static, so changing it affects every
        /// later call.
        /// </summary>
        public static int Length = 2048;
        /// <summary>
        /// A length of -1 means "use Length". The private XML also contains the public parameters,
        /// so the PrivateKey string alone is enough for both signing and verifying.
        /// </summary>
        public static RSAKeyPair CreatePublicAndPrivateKeyPair(int length = -1)
        {
            if (length==-1)
            {
                length = Length;
            }
            RSACryptoServiceProvider rsaProvider = new RSACryptoServiceProvider(length);
            RSAKeyPair rsaKeys = new RSAKeyPair();
            rsaKeys.PrivateKey = rsaProvider.ToXmlString(true);
            rsaKeys.PublicKey = rsaProvider.ToXmlString(false);
            return rsaKeys;
        }

        public static String Sign(String data, RSAKeyPair rsaKeyPair)
        {
            if (rsaKeyPair != null)
            {
                // FromXmlString on the next line replaces the freshly generated key, so the key
                // loaded from XML is the one actually used.
                RSACryptoServiceProvider rsaProvider = new RSACryptoServiceProvider(Length);
                rsaProvider.FromXmlString(rsaKeyPair.PrivateKey);
                RSAPKCS1SignatureFormatter rsaFormatter = new RSAPKCS1SignatureFormatter(rsaProvider);
                
                // The hash name here must match the hash computed below: SHA1 over the UTF-16
                // little-endian bytes of data, which is what UnicodeEncoding produces by default.
                // A verifier must encode the text the same way, or the same text will fail to
                // verify.
                rsaFormatter.SetHashAlgorithm("SHA1");
                SHA1Managed hash = new SHA1Managed();

                byte[] encryptedSignatureData =
                    rsaFormatter.CreateSignature(hash.ComputeHash(new UnicodeEncoding().GetBytes(data)));
                
                return Convert.ToBase64String(encryptedSignatureData);
            }
            else
            {
                // A null key pair throws instead of producing an empty signature.
                throw new ArgumentNullException("rsaKeyPair");
            }
        }

        public static bool VerifySign(String data, String signature, RSAKeyPair rsaKeyPair)
        {
            if (rsaKeyPair != null)
            {
                RSACryptoServiceProvider rsaProvider = new RSACryptoServiceProvider(Length);
                // The key is loaded from PrivateKey, not PublicKey, so the pair passed in must
                // carry the private XML.
                rsaProvider.FromXmlString(rsaKeyPair.PrivateKey);

                RSAPKCS1SignatureDeformatter rsaDeformatter = new RSAPKCS1SignatureDeformatter(rsaProvider);
                rsaDeformatter.SetHashAlgorithm("SHA1");

                SHA1Managed hash = new SHA1Managed();
                byte[] dataForVerify = new UnicodeEncoding().GetBytes(data);
                byte[] hashForVerify = hash.ComputeHash(dataForVerify);

                // A mismatch returns false. A signature string that is not valid Base64 makes
                // Convert.FromBase64String throw FormatException instead.
                if (rsaDeformatter.VerifySignature(hashForVerify, Convert.FromBase64String(signature)))
                {
                    return true;
                }
                
                return false;
            }
            else
            {
                throw new ArgumentNullException("rsaKeyPair");
            }
        }
    }

    /// <summary>
    /// Holds one provider loaded from key XML, with a formatter and a deformatter that both point
    /// at it. The key XML may be public or private, but Sign needs the private parts.
    /// </summary>
    public class CryptBall
    {
        /// <summary>
        /// Copied from CryptProvider.Length once, when the type is initialized. Later changes to
        /// CryptProvider.Length do not reach this field.
        /// </summary>
        public static int Length = CryptProvider.Length;

        private RSACryptoServiceProvider rsaProvider = null;
        private RSAPKCS1SignatureFormatter rsaFormatter = null;
        private RSAPKCS1SignatureDeformatter rsaDeformatter = null;
        /// <summary>
        /// One SHA1 instance is shared by Sign and VerifySign, so both hash under the same _mlock.
        /// </summary>
        private SHA1Managed hash = new SHA1Managed();

        public CryptBall(string key)
        {            
            // Created without a size, because FromXmlString immediately imports the caller's key.
            rsaProvider = new RSACryptoServiceProvider();
            rsaProvider.FromXmlString(key);
            rsaFormatter = new RSAPKCS1SignatureFormatter(rsaProvider);
            rsaFormatter.SetHashAlgorithm("SHA1");
            rsaDeformatter = new RSAPKCS1SignatureDeformatter(rsaProvider);
            rsaDeformatter.SetHashAlgorithm("SHA1");
        }

        /// <summary>
        /// Imports a new key into the existing provider. The formatter and deformatter hold that
        /// same provider, so they use the new key without being rebuilt.
        /// </summary>
        public void Reload(string key)
        {
            rsaProvider.FromXmlString(key);
        }
        
        public string Sign(String data)
        {
            byte[] encryptedSignatureData;
            // The lock covers hashing and signing together, because the hash object and the
            // formatter are shared.
            lock (_mlock)
            {
                encryptedSignatureData = rsaFormatter.
                CreateSignature(hash.ComputeHash(
                 new UnicodeEncoding().GetBytes(data)));
            }

            return Convert.ToBase64String(encryptedSignatureData);
        }

        /// <summary>
        /// The single lock object shared by Sign and VerifySign.
        /// </summary>
        object _mlock = new object();
        public bool VerifySign(String data, String signature)
        {
            bool verified = false;
            lock (_mlock)
            {
                verified = rsaDeformatter.
               VerifySignature(hash.ComputeHash(
                                new UnicodeEncoding().GetBytes(data)),
                                Convert.FromBase64String(signature));
            }
            return verified;
        }
    }
    #endregion

    public static class ExtensionMethods
    {
        /// <summary>
        /// Empties the queue by dequeuing until TryDequeue fails. Items enqueued by other threads
        /// while this runs may be removed or may stay.
        /// </summary>
        public static void Clear<T>(this ConcurrentQueue<T> queue)
        {
            T item;
            while (queue.TryDequeue(out item)) { }
        }
    }

    #region contracts
    [Route("/heartbeat", "POST")]
    [Authenticate]
    public class HeartBeat : IReturn<HeartBeatResponse>
    {
        public long lastid { get; set; }
    }
    /// <summary>
    /// Callers add Bit events through Add or AddRange into the private queue. SetBitsAndClearQueue
    /// then moves them into the public bits array.
    /// </summary>
    public class HeartBeatResponse
    {
        ConcurrentQueue<Bit> queue = null;

        public HeartBeatResponse()
        {
            queue = new ConcurrentQueue<Bit>();
        }
        
        /// <summary>
        /// Copies only id and the bits array reference and leaves queue null. Add, AddRange and
        /// SetBitsAndClearQueue therefore need a response built with the parameterless constructor.
        /// </summary>
        public HeartBeatResponse(HeartBeatResponse Source)
        {
            id = Source.id;
            bits = Source.bits;
        }

        private long _id = 0;
        public long id
        {
            get
            {
                return _id;
            }
            set
            {
                _id = value;
            }
        }

        public Bit[] bits { get; set; }

        /// <summary>
        /// Atomic increment of the backing field. The id getter and setter themselves are plain
        /// reads and writes.
        /// </summary>
        public void IncrementId()
        {
            Interlocked.Increment(ref _id);
        }

        public void Add(Bit bit)
        {
            queue.Enqueue(bit);
        }

        public void AddRange(IEnumerable<Bit> bits)
        {
            foreach (Bit bit in bits)
            {
                queue.Enqueue(bit);
            }
        }

        /// <summary>
        /// Drains in FIFO order. For example, Add(a) then Add(b) gives bits = [a, b] and an empty
        /// queue, and a second call then sets bits to an empty array, not null.
        /// </summary>
        public void SetBitsAndClearQueue()
        {
            List<Bit> dequeued = new List<Bit>();
            Bit bit;
            while (queue.TryDequeue(out bit))
            {
                dequeued.Add(bit);
            }
            bits = dequeued.ToArray();
        }
    }
    /// <summary>
    /// One typed event whose data is held as string key-value pairs.
    /// </summary>
    public class Bit
    {
        public respType Type { get; set; }
        public Dictionary<string, string> Values { get; set; }

        public Bit()
        {
            Values = new Dictionary<string, string>();
        }

        public Bit(respType Type)
        {
            this.Type = Type;
            Values = new Dictionary<string, string>();
        }

        private object _lck = new object();
        IFormatProvider englishFormat = new CultureInfo("en-US", false);
        /// <summary>
        /// Inserts or overwrites under _lck, so the same key never throws a duplicate-key error.
        /// </summary>
        public void SetValue(string Key, string Value)
        {
            lock (_lck)
            {
                if (!Values.ContainsKey(Key))
                {
                    Values.Add(Key, Value);
                }
                else
                {
                    Values[Key] = Value;
                }
            }
        }
        /// <summary>
        /// Doubles are formatted with en-US, so 1234.5 becomes "1234.5" whatever the thread culture
        /// is. Other types use their own ToString. A null Value throws at GetType.
        /// </summary>
        public void SetValue(string Key, object Value)
        {
            lock (_lck)
            {
                if (!Values.ContainsKey(Key))
                {
                    if (Value.GetType() == typeof(double))
                    {
                        Values.Add(Key, ((double)Value).ToString(englishFormat));
                    }
                    else
                    {
                        Values.Add(Key, Value.ToString());
                    }
                }
                else
                {
                    if (Value.GetType() == typeof(double))
                    {
                        Values[Key] = ((double)Value).ToString(englishFormat);
                    }
                    else
                    {
                        Values[Key] = Value.ToString();
                    }                    
                }
            }
        }

        /// <summary>
        /// A missing key returns an empty string, not null.
        /// </summary>
        public string GetValue(string Key)
        {
            lock (_lck)
            {
                if (Values.ContainsKey(Key))
                {
                    return Values[Key];
                }
                else
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// Parses with the same en-US format that SetValue(object) uses. A missing key gives 0, and
        /// a stored value that is not a number throws FormatException.
        /// </summary>
        public double GetDouble(string Key)
        {
            lock (_lck)
            {
                if (Values.ContainsKey(Key))
                {
                    return Convert.ToDouble(Values[Key], englishFormat);
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// For Type OrderFill with Price 10 and Quantity 5, the loop builds "OrderFill -
        /// Price:10;Quantity:5;" and the trailing ';' is removed. With no values, the removal takes
        /// the space instead, giving "OrderFill -".
        /// </summary>
        public override string ToString()
        {
            StringBuilder str = new StringBuilder(Type+" - ");
            foreach (var v in Values)
            {
                str.Append(v.Key + ":" + v.Value + ";");
            }
            str.Remove(str.Length - 1, 1);

            return str.ToString();
        }
    }
    /// <summary>
    /// Numbered from 0 (Error) in the order listed.
    /// </summary>
    public enum respType { Error = 0, OrderSubmit, OrderPartiallyFill, OrderFill, OrderFailure, OrderCancelSubmit, OrderCancelFailure, MoneyLimits, DepoPosition, FuturesLimits, FuturesPosition, SymbolInfoUpdate, StatusUpdate, UpdateAccounts, Disconnect }
    /// <summary>
    /// Each mutable static field holds a string equal to its own name.
    /// </summary>
    public class bitValue
    {
        public static string Message = "Message";
        public static string OrderNum = "OrderNum"; 
        public static string ClOrdId = "ClOrdId"; 
        public static string DateTime = "DateTime"; 
        public static string Price = "Price"; 
        public static string Type = "Type"; 
        public static string Status = "Status"; 
        public static string AccountNumber = "AccountNumber"; 
        public static string Symbol = "Symbol"; 
        public static string AvailableCash = "AvailableCash"; 
        public static string AccountValue = "AccountValue"; 
        public static string VariationMargin = "VariationMargin"; 
        public static string NetProfit = "NetProfit"; 
        public static string NetProfitPercent = "NetProfitPercent"; 
        public static string Quantity = "Quantity"; 
        public static string TradeNum = "TradeNum"; 
        public static string AvgPosPrice = "AvgPosPrice"; 
    }
    
    [Route("/parameters", "POST")]
    [Authenticate]
    public class Parameters : IReturn<ParametersResponse>
    {
        
    }

    /// <summary>
    /// A null dictionary is replaced by a new empty one. A non-null one is stored by reference, not
    /// copied.
    /// </summary>
    public class ParametersResponse
    {
        public ParametersResponse(Dictionary<string, string> Params = null)
        {
            if (Params == null)
            {
                this.Params = new Dictionary<string, string>();
            }
            else
            {
                this.Params = Params;
            }
        }
        
        /// <summary>
        /// The constructor does not set this, so it stays 0 until assigned.
        /// </summary>
        public int HeartBeatInterval { get; set; }
        
        public Dictionary<string, string> Params { get; set; }
    }


    [Route("/instruments", "POST")]
    [Authenticate]
    public class Instruments : IReturn<List<SymbolInfo>>
    {
    }
    

    [Route("/accounts", "POST")]
    [Authenticate]
    public class Accounts : IReturn<AccountsResponse>
    {
        public string Signature { get; set; }
    }

    public class AccountInfo {
        public string AccountNumber { get; set; }
        public SecurityType AccountType { get; set; }
        /// <summary>
        /// This is the only constructor, so an AccountInfo always needs both an account number and
        /// a type.
        /// </summary>
        public AccountInfo(string AccountNumber, SecurityType AccountType)
        {
            this.AccountNumber = AccountNumber;
            this.AccountType = AccountType;
        }
    }

    public class AccountsResponse
    {
        public bool Success { get; set; }
        public string Status { get; set; }
        public HeartBeatResponse heartBeat { get; set; }
        public List<AccountInfo> Accounts { get; set; }
        public List<NativeOrder> Orders { get; set; }
    }

    [Authenticate]
    [Route("/disconnect", "POST")]
    public class Disconnect
    {
            
    }

    [Authenticate]
    [Route("/checkkeys", "POST")]
    public class CheckKeys
    {
        public string PublicKey { get; set; }
        public string TestMessage { get; set; }
    }

    /// <summary>
    /// Numbered from 0 (KeysFailed) in the order listed.
    /// </summary>
    public enum KeysState { KeysFailed = 0, KeysNoMatch, KeysOK, KeysCreated }
    public class CheckKeysResponse
    {
        public KeysState keysState { get; set; }
        public string Status { get; set; }
    }

    public class NativeOrder
    {

        public NativeOrder()
        {            
        }

        /// <summary>
        /// Reads order.Symbol.SymbolInfo and order.Account, so both must be non-null. ClOrdID and
        /// Comment are left unset. isBuy is true for BUY and SHORT. isLimit is true for LIMIT,
        /// STOPLIMIT and STOPMARKET, and is forced to true for futures. For example, a MARKET
        /// futures order gets isLimit true, while a MARKET order on another security type gets
        /// false.
        /// </summary>
        public NativeOrder(Order order)
        {
            MarketCode = order.Symbol.SymbolInfo.MarketCode;
            ClassCode = order.Symbol.SymbolInfo.ClassCode;

            Shares = order.Shares;
            Price = order.Price;
            AccountNumber = order.Account.AccountNumber;
            // The date is sent as UTC.
            OrderDate = order.OrderDate.ToUniversalTime();

            isBuy = (order.AlertType == TradeType.BUY || order.AlertType == TradeType.SHORT);
            isLimit = (order.OrderType == OrderType.LIMIT || order.OrderType == OrderType.STOPLIMIT || order.OrderType == OrderType.STOPMARKET);
            if ((order.Symbol.SymbolInfo.SecurityType == SecurityType.FUT) && (!isLimit))
            {
                isLimit = true;
            }
        }
        
        public string ClOrdID { get; set; }

        public string AccountNumber { get; set; }

        public string MarketCode { get; set; }

        public string ClassCode { get; set; }

        public double Shares { get; set; }
        public double Price { get; set; }

        public bool isBuy { get; set; }

        public bool isLimit { get; set; }

        public DateTime OrderDate { get; set; }

        public string Comment { get; set; }
    }

    public class NativeCancelOrder
    {

        public string OrigClOrdID { get; set; }

        public DateTime OrderDate { get; set; }
    }

    [Route("/placeorder", "POST")]
    [Authenticate]
    public class PlaceOrder : IReturn<Response>
    {

        public NativeOrder order { get; set; }
        
        public string Signature { get; set; }

        /// <summary>
        /// The signature defaults to an empty string when none is given.
        /// </summary>
        public PlaceOrder(NativeOrder order, string signature = "")
        {
            this.order = order;
            Signature = signature;
        }
    }

    [Authenticate]
    [Route("/cancelorder", "POST")]
    public class CancelOrder
    {

        public NativeOrder order { get; set; }
        public NativeCancelOrder cancelOrder { get; set; }

        public string Signature { get; set; }

        /// <summary>
        /// The cancel record takes its OrigClOrdID from order.ClOrdID, so order must be non-null,
        /// and its date comes from the caller rather than from the order.
        /// </summary>
        public CancelOrder(NativeOrder order, string signature, DateTime cancelOrderDate)
        {
            this.order = order;
            Signature = signature;
            this.cancelOrder = new NativeCancelOrder() {
                OrigClOrdID = order.ClOrdID,
                OrderDate = cancelOrderDate,
            };
        }
    }

    public enum GetOrdersMode { Today = 0, ByDate, All }

    [Route("/getorders", "POST")]
    [Authenticate]
    public class GetOrders : IReturn<ListOfOrders>
    {
        public DateTime StartDate { get; set; }

        public DateTime EndDate { get; set; }

        public GetOrdersMode Mode { get; set; }
    }

    public class ListOfOrders
    {
        /// <summary>
        /// Starts as successful, with an empty status and both lists empty rather than null.
        /// </summary>
        public ListOfOrders()
        {
            Success = true;
            Status = "";
            Orders = new List<string>();
            NativeOrders = new List<NativeOrder>();
        }
        public List<string> Orders { get; set; }
        public List<NativeOrder> NativeOrders { get; set; }
        public bool Success { get; set; }
        public string Status { get; set; }
    }
    #endregion

}
