// Stand-in for Idram's servers: the QR server, the token server and the CashLink API, with the customer's
// side (what the Idram app does) for runs and tests. State in memory; only what the Idram plug-in calls.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IdramServer
{
    public class Server
    {
        private const int Waiting = 1, Failed = 7, Paid = 8;

        private class Doc
        {
            public int Id;
            public string MemberNumber;
            public decimal? Amount;
            public int Status = Waiting;
            public bool Taken;
            public string TransactionId;
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly string serverId = Guid.NewGuid().ToString();
        private readonly HashSet<string> accessTokens = new HashSet<string>();
        private readonly HashSet<string> refreshTokens = new HashSet<string>();
        private readonly Dictionary<string, List<object>> qrTransactions = new Dictionary<string, List<object>>();
        private readonly List<Doc> docs = new List<Doc>();
        private readonly Dictionary<string, decimal> leftToRefund = new Dictionary<string, decimal>();
        private int transactions;

        public Server(string prefix)
        {
            listener.Prefixes.Add(prefix);
            listener.Start();
        }

        public static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://localhost:8088/";
            var server = new Server(prefix);
            Console.WriteLine("Idram server stand-in listening on " + prefix);
            server.Serve();
        }

        public void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                var body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                int status;
                object answer;
                try
                {
                    (status, answer) = Answer(context.Request, body);
                }
                catch (Exception e)
                {
                    (status, answer) = (400, e.Message);
                }
                var bytes = Encoding.UTF8.GetBytes(answer as string ?? JsonConvert.SerializeObject(answer));
                context.Response.StatusCode = status;
                context.Response.ContentType = answer is string ? "text/plain" : "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public void Stop() => listener.Close();

        private static (int, object) Result(bool succeeded, object value = null, string message = null)
        {
            return (200, new { succeeded, message, value });
        }

        private (int, object) Answer(HttpListenerRequest request, string body)
        {
            var json = body.StartsWith("{") ? JObject.Parse(body) : new JObject();
            switch (request.Url.AbsolutePath)
            {
                case "/qr":
                    qrTransactions.TryGetValue((string)json["Detail"] ?? "", out var paid);
                    return (200, new { Result = paid, OpCode = 0, OpDesc = "OK" });
                case "/connect/token":
                    return Token(HttpUtility.ParseQueryString(body));
                case "/Integration/GetServerId":
                    return Result(true, new { serverId, localId = (string)json["localId"] ?? Guid.NewGuid().ToString() });
                case "/Customer/PayQr":
                    var id = NewTransactionId();
                    if (!qrTransactions.ContainsKey((string)json["detail"]))
                        qrTransactions[(string)json["detail"]] = new List<object>();
                    qrTransactions[(string)json["detail"]].Add(new
                    {
                        TRANSACTION_ID = id, TR_DATE = DateTime.Now.ToString("s"), SRC_STATUS = "0",
                        DEBIT = ((decimal)json["amount"]).ToString(CultureInfo.InvariantCulture),
                        MEMBER_CODE = (string)json["memberCode"]
                    });
                    return Result(true, id);
                case "/Customer/Scan":
                    var doc = new Doc { Id = docs.Count + 1, MemberNumber = (string)json["memberNumber"] };
                    docs.Add(doc);
                    return Result(true, doc.Id);
                case "/Customer/Confirm":
                    doc = WaitingDoc(json["docId"]);
                    if (doc?.Amount == null)
                        return Result(false, message: "PaymentNotFound");
                    doc.Status = Paid;
                    doc.TransactionId = NewTransactionId();
                    leftToRefund[doc.TransactionId] = doc.Amount.Value;
                    return Result(true, doc.TransactionId);
                case "/Customer/Decline":
                    return Fail(WaitingDoc(json["docId"]));
            }

            var authorization = request.Headers["Authorization"] ?? "";
            if (!authorization.StartsWith("Bearer ") || !accessTokens.Contains(authorization.Substring(7)))
                return (401, "");
            switch (request.Url.AbsolutePath)
            {
                case "/Integration/GetClientInfo":
                    var doc = docs.FirstOrDefault(d => !d.Taken && d.Status == Waiting);
                    if (doc == null)
                        return Result(false, message: "ClientNotFound");
                    doc.Taken = true;
                    return Result(true, new { memberNumber = doc.MemberNumber, docId = doc.Id });
                case "/Payment/SaveOrderAmount":
                    doc = WaitingDoc(json["docId"]);
                    if (doc == null)
                        return Result(false, message: "PaymentNotFound");
                    doc.Amount = (decimal)json["amount"];
                    return Result(true);
                case "/Integration/CheckPayment":
                    doc = docs.FirstOrDefault(d => d.Id.ToString() == request.QueryString["docId"]);
                    if (doc == null)
                        return Result(false, message: "PaymentNotFound");
                    return Result(true, new
                    {
                        paymentStatusId = doc.Status, docId = doc.Id.ToString(), idramAmount = doc.Amount ?? 0m,
                        bonusAmount = 0m, idramTransactionId = doc.TransactionId
                    });
                case "/Integration/CancelPayment":
                    return Fail(WaitingDoc(json["docId"]));
                case "/Integration/Refund":
                    var transactionId = (string)json["idramTransactionId"] ?? "";
                    var sum = (decimal)json["sum"];
                    if (!leftToRefund.TryGetValue(transactionId, out var left) || sum > left)
                        return Result(false, message: "RefundNotPossible");
                    leftToRefund[transactionId] = left - sum;
                    return Result(true);
            }
            return (404, "Not found");
        }

        private (int, object) Token(NameValueCollection form)
        {
            // A refused grant gets status 400 with the bare text invalid_grant in this stub, while
            // an OAuth 2.0 token endpoint answers a refused grant with a JSON object whose error
            // member carries that code.
            if (form["grant_type"] == "refresh_token"
                    ? !refreshTokens.Remove(form["refresh_token"])
                    : string.IsNullOrEmpty(form["client_id"]))
                return (400, "invalid_grant");
            var accessToken = Guid.NewGuid().ToString("N");
            var refreshToken = Guid.NewGuid().ToString("N");
            // Access tokens stay valid for the whole run here, because nothing ever removes them
            // from accessTokens. The answer below still gives expires_in 3600, which in OAuth 2.0
            // is the token's lifetime in seconds, after which a token server's tokens stop being
            // accepted.
            accessTokens.Add(accessToken);
            refreshTokens.Add(refreshToken);
            return (200, new
            {
                access_token = accessToken, expires_in = 3600, token_type = "Bearer", refresh_token = refreshToken,
                scope = form["scope"]
            });
        }

        private Doc WaitingDoc(JToken docId)
        {
            return docs.FirstOrDefault(d => d.Id.ToString() == (string)docId && d.Status == Waiting);
        }

        private static (int, object) Fail(Doc doc)
        {
            if (doc == null)
                return Result(false, message: "PaymentNotFound");
            doc.Status = Failed;
            return Result(true);
        }

        private string NewTransactionId() => (++transactions + 1000000).ToString();
    }
}
