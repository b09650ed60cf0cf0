/*
 * Wraps a JSON web API for Idram payment operations behind static methods that return typed
 * responses and report failures through an out error string instead of exceptions. Every call
 * builds its URL from the cashlink_server setting. Authenticated calls get a bearer token through
 * the Token property, which caches it in settings and renews it by refresh or a fresh grant when
 * it is missing or past its expiry. POST and GET handle transport, logging and error extraction;
 * the public methods check the error string and deserialize only on success. The classes at the
 * end are the response shapes.
 */
using System;
using System.IO;
using System.Net;
using System.Windows;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.IdramPlugin.Properties;

namespace Resto.Front.Api.IdramPlugin
{
    public static class Idram
    {
        /// <summary>
        /// Validity is decided by comparing DateTime.Now with the stored expiry alone. Example: a
        /// token granted at 10:00 with expires_in 3600 is reused until 11:00, and the first read
        /// after that renews it. A WebException from refresh is logged and falls through to a full
        /// InitToken; other exceptions, and any exception from InitToken, propagate to the caller.
        /// </summary>
        public static string Token
        {
            get
            {
                if (string.IsNullOrEmpty(Settings.Default.jwt_token)||DateTime.Now>Settings.Default.token_valid_time)
                {
                    if (!string.IsNullOrEmpty(Settings.Default.refresh_token))
                    {
                        try
                        {
                            return RefreshToken();
                        }
                        catch (WebException e)
                        {
                            PluginContext.Log.Info(e.Message);
                        }
                    }
                    return InitToken();
                }
                return Settings.Default.jwt_token;
             
            }
        }

        /// <summary>
        /// Sends a form-encoded request through UploadValues to auth_url, then stores the returned
        /// access token, refresh token and expiry in settings. The stored refresh token is replaced
        /// with whatever the reply holds, so a reply without one leaves the next renewal to
        /// InitToken.
        /// </summary>
        static string RefreshToken()
        {
            PluginContext.Log.Info("RefreshToken");
            var client = new WebClient();
            client.Encoding = System.Text.Encoding.UTF8;
            
            var parameters = new System.Collections.Specialized.NameValueCollection();
            parameters.Add("client_id", Settings.Default.client_id);
            parameters.Add("grant_type", "refresh_token");
            parameters.Add("refresh_token", Settings.Default.refresh_token);
            var textResponse = System.Text.Encoding.UTF8.GetString(client.UploadValues(Settings.Default.auth_url, parameters));
            
            PluginContext.Log.Info("Token response received");
            var response = JsonConvert.DeserializeObject<TokenResponse>(textResponse);
            Settings.Default.jwt_token = response.access_token;
            Settings.Default.refresh_token = response.refresh_token;
            Settings.Default.token_valid_time = DateTime.Now.AddSeconds(response.expires_in);
            return response.access_token;
        }
        
        /// <summary>
        /// Requests a new token using the grant type, scope and localId taken from settings; the
        /// reply is handled exactly as in RefreshToken.
        /// </summary>
        static string InitToken()
        {
            PluginContext.Log.Info("InitToken");
            var client = new WebClient();
            client.Encoding = System.Text.Encoding.UTF8;
            
            var parameters = new System.Collections.Specialized.NameValueCollection();
            parameters.Add("client_id", Settings.Default.client_id);
            parameters.Add("grant_type", Settings.Default.grant_type);
            parameters.Add("scope", Settings.Default.scope);
            parameters.Add("localId", Settings.Default.localId);
            var textResponse = System.Text.Encoding.UTF8.GetString(client.UploadValues(Settings.Default.auth_url, parameters));
            
            PluginContext.Log.Info("Token response received");
            var response = JsonConvert.DeserializeObject<TokenResponse>(textResponse);
            Settings.Default.jwt_token = response.access_token;
            Settings.Default.refresh_token = response.refresh_token;
            Settings.Default.token_valid_time = DateTime.Now.AddSeconds(response.expires_in);
            return response.access_token;
        }

        /// <summary>
        /// Returns the response body, or null with error set. Error is null only on success, which
        /// is what every public caller tests. The method parameter lets the same path serve other
        /// verbs through UploadString.
        /// </summary>
        static string POST(object request, string path, out string error, string method="POST", bool auth =true)
        {
            try
            {
                // Null properties are left out of the body, and GetServerId relies on this to omit
                // an empty localId.
                string data = JsonConvert.SerializeObject(request, new JsonSerializerSettings()
                    {NullValueHandling = NullValueHandling.Ignore, Formatting = Formatting.Indented});
                // Trimming both sides joins the two parts with exactly one slash: a server setting
                // "X/api/" and path "/Payment/SaveOrderAmount" give
                // "X/api/Payment/SaveOrderAmount".
                var url = Settings.Default.cashlink_server.TrimEnd('/') + "/" + path.TrimStart('/');
                var wb = new WebClient();
                wb.Headers.Add("Content-Type", "application/json");
                wb.Encoding =  System.Text.Encoding.UTF8;
                // Reading Token can itself make a network call, and a WebException from it lands
                // in the catch below like a failed request.
                if (auth)
                    wb.Headers.Add("Authorization: Bearer "+Token);
                
                PluginContext.Log.Info("Request: "+url);
                PluginContext.Log.Info(data);
                
                var response = wb.UploadString(url,method,data);
                PluginContext.Log.Info("Response: "+response);

                error = null;
                return response;
               
            }
            catch (WebException e)
            {

                // When the server answered with a body, that body becomes the error text, or the
                // exception message if the body is empty, and nothing is shown to the operator.
                // Only failures without a response, such as a lost connection, raise an on-screen
                // message.
                var stream = e.Response?.GetResponseStream();
                if (stream is { })
                {
                    var errorText = new StreamReader(stream).ReadToEnd();
                    PluginContext.Log.Info(errorText);
                    error = string.IsNullOrEmpty(errorText) ? e.Message : errorText;
                    return null;
                }
                 PluginContext.Log.Info(e.ToString());
                 
                error = e.Message;
                PluginContext.Operations.AddErrorMessage("Ошибка сервера: "+e.Message,"Idram");
                PluginContext.Log.Error(e.ToString());
                return null;
            }
            catch (Exception e)
            {
                // Any other failure, including serialization errors, is only logged and returned
                // as the error text.
                PluginContext.Log.Error(e.ToString());
                error = e.Message;
                return null;
            }
        }
        
        /// <summary>
        /// Tries counts extra attempts after the first. A null value is not greater than zero, so
        /// no retry happens; with tries 2 a failing call runs at most three times (2, 1, 0).
        /// Retries happen only when no error body arrived, or for non-web exceptions; an HTTP error
        /// with a body returns at once.
        /// </summary>
        static string GET( string path, out string error, int? tries = null)
        {
            try
            {
                var url = Settings.Default.cashlink_server.TrimEnd('/') + "/" + path.TrimStart('/');
                var wb = new WebClient();
                wb.Headers.Add("Content-Type", "application/json");
                wb.Encoding =  System.Text.Encoding.UTF8;
                wb.Headers.Add("Authorization: Bearer "+Token);
                PluginContext.Log.Info(url);
                
                var response = wb.DownloadString(url);
                PluginContext.Log.Info(response);

                error = null;
                return response;
               
            }
            catch (WebException e)
            {

                var stream = e.Response?.GetResponseStream();
                if (stream is { })
                {
                    var errorText = new StreamReader(stream).ReadToEnd();
                    PluginContext.Log.Info(errorText);
                    error = string.IsNullOrEmpty(errorText) ? e.Message : errorText;
                    return null;
                }
                PluginContext.Log.Info(e.ToString());
                if (tries>0)
                    return GET(path, out error, tries-1);
                
                error = e.Message;
                PluginContext.Operations.AddErrorMessage("Ошибка сервера: "+e.Message,"IDram");
                PluginContext.Log.Error(e.ToString());
                
                return null;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
                if (tries>0)
                    return GET(path, out error, tries-1);
                error = e.Message;
                return null;
            }
        }

        /// <summary>
        /// The public calls share one pattern: a non-empty error returns null, and otherwise the
        /// body is deserialized. GetClientInfo and CheckPayment pass no retry count, so each makes
        /// a single attempt.
        /// </summary>
        public static GetClientResponse GetClientInfo(out string error)
        {
            
            var response= GET( "/Integration/GetClientInfo", out error);

            if (!string.IsNullOrEmpty(error))
                return null;
            
            return JsonConvert.DeserializeObject<GetClientResponse>(response);

        }
        
        public static SaveOrderAmountResponse SaveOrderAmount(string docId, decimal amount, out string error)
        {
            
            // Anonymous property names become the JSON keys, here docId and amount.
            var response= POST(new
            {
                docId = docId,
                amount=amount
            },"/Payment/SaveOrderAmount", out error);
            if (!string.IsNullOrEmpty(error))
                return null;
            return JsonConvert.DeserializeObject<SaveOrderAmountResponse>(response);
        }
        
        public static SaveOrderAmountResponse CancelOperation(string docId, string orderId, out string error)
        {
            // The variable names docId and orderId become the keys sent to CancelPayment.
            var response= POST(new
            {
                docId,
                orderId
            },"/Integration/CancelPayment", out error);
            if (!string.IsNullOrEmpty(error))
                return null;
            return JsonConvert.DeserializeObject<SaveOrderAmountResponse>(response);
        }
        
        public static CheckPaymentResponse CheckPayment(string docId, out string error)
        {
            
            var response= GET($"/Integration/CheckPayment?docId={docId}", out error);
            if (!string.IsNullOrEmpty(error))
                return null;
            return JsonConvert.DeserializeObject<CheckPaymentResponse>(response);
        }

        /// <summary>
        /// The refund reply is read with the same shape as a payment check.
        /// </summary>
        internal static CheckPaymentResponse Refund(string idramTransactionId, decimal sum, out string error)
        {
            var result = POST(new
            {
                idramTransactionId,
                sum,
            }, "/Integration/Refund", out error);

            if (!string.IsNullOrEmpty(error))
                return null;
            return JsonConvert.DeserializeObject<CheckPaymentResponse>(result);

        }
        
        internal static GetServerIdResponse GetServerId(out string error)
        {
            // Sent with auth false, so no token is requested. An empty localId setting becomes
            // null and is dropped by the serializer, so the body is then an empty object.
            var result= POST(new
            {
                localId = string.IsNullOrEmpty(Settings.Default.localId)? null :Settings.Default.localId
            },"/Integration/GetServerId", out error, auth:false);
            if (!string.IsNullOrEmpty(error))
                return null;
            return JsonConvert.DeserializeObject<GetServerIdResponse>(result);
        }
    }

    /// <summary>
    /// The response envelope: succeeded and message report the outcome and value carries the
    /// result, with lower-case names that match the JSON keys directly.
    /// </summary>
    public class SaveOrderAmountResponse
    {
        public bool succeeded { get; set; }
        public string message { get; set; }
        public string value { get; set; }
    }

    
    public class GetClientResponse
    {
        public bool succeeded { get; set; }
        public string message { get; set; }
        public GetClientValue value { get; set; }
    }


    public class CheckPaymentResponse
    {
        public bool succeeded { get; set; }
        public string message { get; set; }
        public CheckPaymentValue value { get; set; }
    }

    public class CheckPaymentValue
    {
        public int paymentStatusId { get; set; }
        public string docId { get; set; }
        public decimal idramAmount { get; set; }
        public decimal bonusAmount { get; set; }
        public string idramTransactionId { get; set; }
    }

    public class GetClientValue
    {
        public string memberNumber { get; set; }
        public int docId { get; set; }
    }
    
    
    /// <summary>
    /// expires_in is in seconds and sets the expiry stored by RefreshToken and InitToken.
    /// </summary>
    public class TokenResponse
    {
        public string access_token { get; set; }
        public int expires_in { get; set; }
        public string token_type { get; set; }
        public string refresh_token { get; set; }
        public string scope { get; set; }
    }
    public class GetServerIdResponse
    {
       
        public bool succeeded { get; set; }
        public string message { get; set; }
        public GetServerIdValue value { get; set; }
    }

    public class GetServerIdValue
    {
        public string serverId { get; set; }
        public string localId { get; set; }
    }

}
