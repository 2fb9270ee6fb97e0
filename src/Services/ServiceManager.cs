/*
 * Wraps the app's calls to its web API, plus one plate-recognition call, as static methods that
 * share state through Session. GetServiceConfiguration has to run first, because it fills
 * Session.EndpointURL. Most other methods append a server method name from MethodNames to that
 * address; the login call uses a fixed name. Each call builds a fresh HttpClient and request and
 * tags it with a User-Agent and, after login, the token header. Most calls then send copies made
 * by CopyOf through a Polly policy that retries answers outside 2xx. Outcomes come back as small
 * result objects carrying a ReturnCodes value, as default(T), as bool, as a string, or written
 * straight into Session.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Net.Http;
using System.Text;
using Polly;
using Newtonsoft.Json;
using System.Net;
using System.Linq;
using MeltaNor.Model;
using System.Net.Http.Headers;
using MeltaNor.Model.OpenALPR;

namespace MeltaNor.Services
{
    /// <summary>
    /// Service Manager
    /// </summary>
    public static class ServiceManager
    {
        #region Get Service Configuration
        /// <summary>
        /// Get Service Configuration
        /// </summary>
        /// <param name="environment">Environment</param>
        public static async Task GetServiceConfiguration(string environment)
        {
            // Session.WebServicesURL is the only base address this method uses. Its result sets
            // the base address that GetTokenAsync and every MethodNames-based call depend on, so
            // it must finish before any of them.
            var url = $"{Session.WebServicesURL}/APIEntryPoint/GetEndPoint?appKey=YOUR_APP_KEY&environment={environment}";

            try
            {
                // Each request method below creates its own HttpClient and disposes it at the end
                // of the using block.
                using (var httpClient = new HttpClient())
                {
                    // HttpClient.Timeout applies to each SendAsync, so every attempt of the retry
                    // loop gets its own 120 seconds. A timeout surfaces as an exception, not as a
                    // response, so the result-only policy does not retry it and control goes
                    // straight to the catch block.
                    httpClient.Timeout = TimeSpan.FromSeconds(120);

                    // This message serves only as a template. It is never sent itself; CopyOf
                    // clones it for each attempt, and the using block disposes it afterwards.
                    using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                    {
                        request.Headers.Add(HeaderKeys.UserAgent.Value, "MobileApp");

                        // The policy retries while the status is outside 2xx: one first attempt
                        // plus up to 3 retries, 2 seconds apart, so at most 4 sends and 6 seconds
                        // of waiting. When all four fail, the last failing response is returned
                        // rather than thrown, and the OK check below sees it.
                        using var response = await Policy.HandleResult<HttpResponseMessage>(message => !message.IsSuccessStatusCode)
                            .WaitAndRetryAsync(3, i => TimeSpan.FromSeconds(2), (result, timeSpan, retryCount, context) =>
                            {
                                // Disposes each rejected response before the next attempt. Only
                                // the response that ends the loop is owned by the using
                                // declaration above.
                                result.Result?.Dispose();
                            }).ExecuteAsync(async () => await httpClient.SendAsync(await CopyOf(request)));

                        // Stays null when the status is not 200 or when the body is the JSON
                        // literal null. Both cases end in the exception below.
                        ServiceConfiguration configuration = null;

                        // The policy stops on any 2xx, but only 200 is parsed. A 204, for example,
                        // ends the retries and still falls through to the error.
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            configuration = JsonConvert.DeserializeObject<ServiceConfiguration>(await response.Content.ReadAsStringAsync());
                        }

                        if (configuration != null)
                        {
                            // Appends the fixed API path with a trailing slash, so the other
                            // methods can concatenate a bare method name. An EndpointURL of A
                            // yields A/PublicApi/, and the login call then targets
                            // A/PublicApi/Login.
                            Session.EndpointURL = configuration.EndpointURL + "/PublicApi/";
                            // Reads through Notification without a null check. A missing
                            // Notification object raises NullReferenceException, which the catch
                            // below logs and rethrows; EndpointURL has already been set by then.
                            Session.SenderID = configuration.Notification.SenderID;
                        }
                        else
                        {
                            // Failure is thrown here, not returned as in most methods of this
                            // class, so callers must catch it.
                            throw new Exception("GetServiceConfiguration Error");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs under the method's name, then the bare throw passes the same exception on
                // with its original stack trace.
                Log.AddErrorEntry(ex, "GetServiceConfiguration");
                throw;
            }
        }
        #endregion

        #region Get Token Async
        /// <summary>
        /// Get Token Async
        /// </summary>
        /// <param name="username">String</param>
        /// <param name="password">String</param>
        /// <returns></returns>
        public static async Task<WsResults> GetTokenAsync(string username, string password)
        {
            // Login is a fixed name, not a MethodNames entry. It still needs Session.EndpointURL
            // from GetServiceConfiguration, and no token header is sent because none exists yet.
            var url = $"{Session.EndpointURL}Login";

            try
            {
                using (var httpClient = new HttpClient())
                {
                    httpClient.Timeout = TimeSpan.FromSeconds(120);
                
                    using (var request = new HttpRequestMessage(HttpMethod.Post, url))
                    {
                        request.Headers.Add(HeaderKeys.UserAgent.Value, "MobileApp");

                        // The credentials go in the body, so they stay out of the address that
                        // servers and proxies log.
                        request.Content = new MultipartFormDataContent
                        {
                            {new StringContent(username ?? string.Empty), "Username"},
                            {new StringContent(password ?? string.Empty), "Password"}
                        };

                        // Same retry rules as in GetServiceConfiguration. The multipart body
                        // survives retries because CopyOf buffers it into bytes and copies its
                        // Content-Type header, boundary included.
                        using var response = await Policy.HandleResult<HttpResponseMessage>(message => !message.IsSuccessStatusCode)
                            .WaitAndRetryAsync(3, i => TimeSpan.FromSeconds(2), (result, timeSpan, retryCount, context) =>
                            {
                                result.Result?.Dispose();
                            }).ExecuteAsync(async () => await httpClient.SendAsync(await CopyOf(request)));
                    
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            // The body is parsed as a JSON string value, so the server has to
                            // answer with a quoted string: a body of "abc", quotes included, gives
                            // TokenValue abc. Later calls pass this value in the token header.
                            // Bare unquoted text makes the parser throw, which ends in
                            // ApplicationError.
                            var item = new WsResults
                            {
                                Success = true,
                                ReturnCode = ReturnCodes.HttpStatusOk,
                                TokenValue = JsonConvert.DeserializeObject<string>(await response.Content.ReadAsStringAsync())
                            };

                            return item;
                        }
                    
                        // Any non-200 status, 401 or 500 alike, is reported as HttpStatusErr,
                        // whose value is 400. The real status is not kept.
                        return new WsResults{ 
                            Success = false, 
                            ReturnCode = ReturnCodes.HttpStatusErr,
                            TokenValue = string.Empty
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                // Network errors, timeouts and unreadable bodies all end here as ApplicationError
                // (999) with an empty token, never as an exception to the caller.
                Log.AddErrorEntry(ex, "GetTokenAsync");
                return new WsResults
                {
                    Success = false,
                    ReturnCode = ReturnCodes.ApplicationError,
                    TokenValue = string.Empty
                };
            }
        }
        #endregion

        #region Get Configuration Async
        /// <summary>
        /// Get Configuration Async
        /// </summary>
        /// <param name="token">String</param>
        /// <returns>ConfigurationResults</returns>
        public static async Task<ConfigurationResults> GetConfigurationAsync(string token)
        {
            // The request follows the same GET-with-token pattern as GetDataAsync. The outcome is
            // wrapped in ConfigurationResults, so callers can tell a server refusal from a
            // client-side exception.
            var url = $"{Session.EndpointURL}{MethodNames.GetConfiguration.Value}";

            try
            {
                using (var httpClient = new HttpClient())
                {
                    httpClient.Timeout = TimeSpan.FromSeconds(120);
                
                    using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                    {
                        request.Headers.Add(HeaderKeys.UserAgent.Value, "MobileApp");
                        // The token from GetTokenAsync travels in a custom header named token, not
                        // in Authorization.
                        request.Headers.Add(HeaderKeys.Token.Value, token);
                    
                        using var response = await Policy.HandleResult<HttpResponseMessage>(message => !message.IsSuccessStatusCode)
                            .WaitAndRetryAsync(3, i => TimeSpan.FromSeconds(2), (result, timeSpan, retryCount, context) =>
                            {
                                result.Result?.Dispose();
                            }).ExecuteAsync(async () => await httpClient.SendAsync(await CopyOf(request)));
                        
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            // Newtonsoft fills an object-valued dictionary with primitives for
                            // scalar values and with JObject or JArray for nested ones. Readers
                            // must therefore cast or convert each entry.
                            var item = new ConfigurationResults
                            {
                                Success = true,
                                ReturnCode = ReturnCodes.HttpStatusOk,
                                Configurations = JsonConvert.DeserializeObject<Dictionary<string, object>>(await response.Content.ReadAsStringAsync())
                            };

                            return item;
                        }
                    
                        // Configurations is null on both failure paths. Only ReturnCode tells a
                        // non-200 answer (400) from an exception (999).
                        return new ConfigurationResults{
                            Success = false,
                            ReturnCode = ReturnCodes.HttpStatusErr,
                            Configurations = null
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "GetConfigurationAsync");
                return new ConfigurationResults
                {
                    Success = false,
                    ReturnCode = ReturnCodes.ApplicationError,
                    Configurations = null
                };            
            }
        }
        #endregion

        #region Get Translations Async
        /// <summary>
        /// Get Translations Async
        /// </summary>
        /// <param name="token">String</param>
        public static async Task GetTranslationsAsync(string token)
        {
            // An empty language still produces a language= query parameter with no value; what
            // that selects is decided by the server.
            await GetTranslationsAsync(token, string.Empty);
        }
        #endregion

        #region Get Translations Async
        /// <summary>
        /// Get Translations Async
        /// </summary>
        /// <param name="token">String</param>
        /// <param name="language">String</param>
        public static async Task GetTranslationsAsync(string token, string language)
        {
            // language is inserted into the query as given, without escaping. A null language
            // interpolates as nothing, giving the same address as an empty one.
            var url = $"{Session.EndpointURL}{MethodNames.GetTranslations.Value}?language={language}";

            try
            {
                using (var httpClient = new HttpClient())
                {
                    httpClient.Timeout = TimeSpan.FromSeconds(120);
                
                    using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                    {
                        request.Headers.Add(HeaderKeys.UserAgent.Value, "MobileApp");
                        request.Headers.Add(HeaderKeys.Token.Value, token);

                        using var response = await Policy.HandleResult<HttpResponseMessage>(message => !message.IsSuccessStatusCode)
                            .WaitAndRetryAsync(3, i => TimeSpan.FromSeconds(2), (result, timeSpan, retryCount, context) =>
                            {
                                result.Result?.Dispose();
                            }).ExecuteAsync(async () => await httpClient.SendAsync(await CopyOf(request)));
                        
                        // Session.Translations is replaced as a whole, and only on 200. On any
                        // other final status the previous dictionary stays in place.
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            Session.Translations = JsonConvert.DeserializeObject<Dictionary<string, string>>(await response.Content.ReadAsStringAsync());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, and the method returns nothing, so callers
                // cannot tell whether Translations was refreshed.
                Log.AddErrorEntry(ex, "GetTranslationsAsync");
            }
        }
        #endregion

        #region Get OpenALPR Key Async
        /// <summary>
        /// Get OpenALPR Key Async
        /// </summary>
        /// <param name="token">String</param>
        /// <returns>OpenAlprKeyResults</returns>
        public static async Task<OpenAlprKeyResults> GetOpenAlprKeyAsync(string token)
        {
            // The server method is named GetOpenALPRKey, reached through
            // MethodNames.GetOpenAlprKey.
            var url = $"{Session.EndpointURL}{MethodNames.GetOpenAlprKey.Value}";

            try
            {
                using (var httpClient = new HttpClient())
                {
                    httpClient.Timeout = TimeSpan.FromSeconds(120);
                                
                    using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                    {
                        request.Headers.Add(HeaderKeys.UserAgent.Value, "MobileApp");
                        request.Headers.Add(HeaderKeys.Token.Value, token);

                        using var response = await Policy.HandleResult<HttpResponseMessage>(message => !message.IsSuccessStatusCode)
                            .WaitAndRetryAsync(3, i => TimeSpan.FromSeconds(2), (result, timeSpan, retryCount, context) =>
                            {
                                result.Result?.Dispose();
                            }).ExecuteAsync(async () => await httpClient.SendAsync(await CopyOf(request)));
                        
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            // Keys holds the server's OpenALPRKey. This method does not copy it
                            // into Session.OpenALPRKey, which RecognizeCarPlate reads.
                            var item = new OpenAlprKeyResults
                            {
                                Success = true,
                                ReturnCode = ReturnCodes.HttpStatusOk,
                                Keys = JsonConvert.DeserializeObject<OpenALPRKey>(await response.Content.ReadAsStringAsync())
                            };

                            return item;
                        }
                    
                        return new OpenAlprKeyResults{
                            Success = false,
                            ReturnCode = ReturnCodes.HttpStatusErr,
                            Keys = null
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged under the tag GetOpenALPRKeyAsync, which differs in case from the method
                // name.
                Log.AddErrorEntry(ex, "GetOpenALPRKeyAsync");
                return new OpenAlprKeyResults
                {
                    Success = false,
                    ReturnCode = ReturnCodes.ApplicationError,
                    Keys = null
                };
            }
        }
        #endregion

        #region Private Methods

        #region Copy Of
        /// <summary>
        /// A new message with the same method, address, headers and body, for each attempt of a
        /// retry policy: a request message can be sent only once.
        /// </summary>
        /// <param name="request">HttpRequestMessage</param>
        /// <returns>HttpRequestMessage</returns>
        private static async Task<HttpRequestMessage> CopyOf(HttpRequestMessage request)
        {
            // Only the method, address, headers and content are carried over. Properties and
            // Version are not copied and keep the new message's defaults.
            var copy = new HttpRequestMessage(request.Method, request.RequestUri);
            // TryAddWithoutValidation keeps values exactly as stored, such as the User-Agent and
            // token headers set earlier, without parsing them again.
            foreach (var header in request.Headers)
                copy.Headers.TryAddWithoutValidation(header.Key, header.Value);
            if (request.Content != null)
            {
                // ReadAsByteArrayAsync buffers the whole body in memory. The original content
                // keeps that buffer after the first read, so every later attempt gets the same
                // bytes.
                copy.Content = new ByteArrayContent(await request.Content.ReadAsByteArrayAsync());
                // Content headers are copied separately because a new ByteArrayContent starts with
                // no Content-Type. For multipart bodies this carries the boundary the parts are
                // split on; for JSON bodies it carries application/json and its charset.
                foreach (var header in request.Content.Headers)
                    copy.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            return copy;
        }
        #endregion

        #region Get Data Async
        /// <summary>
        /// Get  Data Async
        /// </summary>
        /// <param name="token">String</param>
        /// <param name="methodName">String</param>
        private static async Task<T> GetDataAsync<T>(string token, MethodNames methodName)
        {
            // methodName.Value is appended directly to the base address. GetOpenDossiers, for
            // example, gives Session.EndpointURL followed by GetOpenDossiers.
            var url = $"{Session.EndpointURL}{methodName.Value}";

            try
            {
                using (var httpClient = new HttpClient())
                {
                    httpClient.Timeout = TimeSpan.FromSeconds(120);
                
                    using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                    {
                        request.Headers.Add(HeaderKeys.UserAgent.Value, "MobileApp");
                        request.Headers.Add(HeaderKeys.Token.Value, token);
                    
                        using var response = await Policy.HandleResult<HttpResponseMessage>(message => !message.IsSuccessStatusCode)
                            .WaitAndRetryAsync(3, i => TimeSpan.FromSeconds(2), (result, timeSpan, retryCount, context) =>
                            {
                                result.Result?.Dispose();
                            }).ExecuteAsync(async () => await httpClient.SendAsync(await CopyOf(request)));
                        
                        // Returns default(T) for any non-200 final answer, which is null for the
                        // reference types used below. A 200 whose body is JSON null also yields
                        // null, so callers see the same value for a failure and for an empty
                        // answer.
                        var item = response.StatusCode == HttpStatusCode.OK ?  JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync()) : default(T);

                        return item;
                    }
                }
            }
            catch (Exception ex)
            {
                // The log tag names the server method, for example GetDataAsync - GetOpenDossiers,
                // because this helper serves several callers.
                Log.AddErrorEntry(ex,  $"GetDataAsync - {methodName.Value}");
                // Exceptions are not passed on. Callers get default(T) and must treat null as
                // failure.
                return default(T);
            }
        }
        #endregion

        #region Get User Info Async
        /// <summary>
        /// Get User Info Async
        /// </summary>
        /// <param name="token">String</param>
        /// <returns>UserObj</returns>
        public static async Task<UserObj> GetUserInfoAsync(string token)
        {
            // Null means the request failed, threw, or the server answered JSON null; see
            // GetDataAsync.
            return await GetDataAsync<UserObj>(token, MethodNames.GetUserInfo);
        }
        #endregion

        #region Get Company Info Async
        /// <summary>
        /// Get Company Info Async
        /// </summary>
        /// <param name="token">String</param>
        /// <returns>CompanyInfo</returns>
        public static async Task<CompanyInfo> GetCompanyInfoAsync(string token)
        {
            // Served by the server method GetCompanyAndMembersInfo. Null has the same meaning as
            // in GetUserInfoAsync.
            return await GetDataAsync<CompanyInfo>(token, MethodNames.GetCompanyAndMembersInfo);
        }
        #endregion

        #region Get Open Dossiers Async
        /// <summary>
        /// Get Open Dossiers Async
        /// </summary>
        /// <param name="token">String</param>
        /// <returns>List<DossierObj></returns>
        public static async Task<List<DossierObj>> GetOpenDossiersAsync(string token)
        {
            // An empty list and null differ: an empty list is a successful answer with no
            // dossiers, while null means failure or a JSON null body.
            return await GetDataAsync<List<DossierObj>>(token, MethodNames.GetOpenDossiers);
        }
        #endregion

        #region Update User Extended Info
        /// <summary>
        /// Update User Extended Info
        /// </summary>
        /// <param name="token">String</param>
        /// <returns>bool</returns>
        public static async Task<bool> UpdateUserExtendedInfo(string token)
        {
            // Returns false without sending anything when there is no usable device id for push
            // notifications. Null, an empty string, and a single character such as x all fail
            // these checks; only ids of two or more characters go on.
            if (Session.DeviceIdForPushNotification == null || Session.DeviceIdForPushNotification == string.Empty || Session.DeviceIdForPushNotification.Length <= 1) return false;
            // Session.LoggedUser must be set. This object is built before the try block, so a null
            // LoggedUser throws to the caller instead of returning false.
            var userExtendedInformationObj = new UserExtendedInformationObj
            {
                ReceiverId = Session.DeviceIdForPushNotification,
                UserGuid = Session.LoggedUser.Guid
            };
            
            // The JSON is built once, outside the retry loop, and CopyOf resends these same bytes
            // on each attempt.
            var json = JsonConvert.SerializeObject(userExtendedInformationObj);
            var url = $"{Session.EndpointURL}{MethodNames.UpdateUserExtendedInfo.Value}";

            try
            {
                using (var httpClient = new HttpClient())
                {
                    httpClient.Timeout = TimeSpan.FromSeconds(120);
                
                    using (var request = new HttpRequestMessage(HttpMethod.Post, url))
                    {
                        request.Headers.Add(HeaderKeys.UserAgent.Value, "MobileApp");
                        request.Headers.Add(HeaderKeys.Token.Value, token);
                    
                        // Sent as raw JSON with an application/json content type. The dossier
                        // methods below wrap their JSON in a multipart form field instead.
                        var content = new StringContent(json, Encoding.UTF8, "application/json");
                        request.Content = content;
                    
                        using var response = await Policy.HandleResult<HttpResponseMessage>(message => !message.IsSuccessStatusCode)
                            .WaitAndRetryAsync(3, i => TimeSpan.FromSeconds(2), (result, timeSpan, retryCount, context) =>
                            {
                                result.Result?.Dispose();
                            }).ExecuteAsync(async () => await httpClient.SendAsync(await CopyOf(request)));
                        
                        // True only for a final 200. After exhausted retries the last failing
                        // response yields false, as does a 2xx other than 200.
                        return response.StatusCode == HttpStatusCode.OK;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "UpdateUserExtendedInfo");
                return false;            
            }
        }
        #endregion

        #region Assign Dossier To User
        /// <summary>
        /// Assign Dossier To User
        /// </summary>
        /// <param name="token">String</param>
        /// <param name="dossierObject">DossierObj</param>
        /// <returns>WsResults</returns>
        public static async Task<WsResults> AssignDossierToUserAsync(string token, DossierObj dossierObject)
        {
            // Serialized without indentation, unlike the other dossier calls, which pass
            // Formatting.Indented. Serialization runs outside the try, so its exceptions reach the
            // caller.
            var json = JsonConvert.SerializeObject(dossierObject);
            var url = $"{Session.EndpointURL}{MethodNames.AssignDossierToUser.Value}";

            try
            {
                using (var httpClient = new HttpClient())
                {
                    httpClient.Timeout = TimeSpan.FromSeconds(120);
                
                    using (var request = new HttpRequestMessage(HttpMethod.Post, url))
                    {
                        request.Headers.Add(HeaderKeys.UserAgent.Value, "MobileApp");
                        request.Headers.Add(HeaderKeys.Token.Value, token);
                    
                        // A single multipart text field, dossierJson, carries the whole serialized
                        // dossier.
                        var content = new MultipartFormDataContent
                        {
                            {new StringContent(json), "dossierJson"}
                        };

                        request.Content = content;

                        using var response = await Policy.HandleResult<HttpResponseMessage>(message => !message.IsSuccessStatusCode)
                            .WaitAndRetryAsync(3, i => TimeSpan.FromSeconds(2), (result, timeSpan, retryCount, context) =>
                            {
                                result.Result?.Dispose();
                            }).ExecuteAsync(async () => await httpClient.SendAsync(await CopyOf(request)));
                        
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            // On 200 the local Session.CurrentDossier is marked InWorking, not the
                            // dossierObject argument. Session.CurrentDossier must be non-null
                            // here; otherwise the NullReferenceException falls to the catch and
                            // the call reports ApplicationError although the server answered 200.
                            Session.CurrentDossier.Status = "InWorking";
                            return new WsResults{
                                Success = true,
                                ReturnCode = ReturnCodes.HttpStatusOk
                            };
                        }

                        // TokenValue is empty on failure and left null on success, so callers
                        // should rely on Success and ReturnCode only.
                        return new WsResults{ 
                            Success = false,
                            ReturnCode = ReturnCodes.HttpStatusErr,
                            TokenValue = string.Empty
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "AssignDossierToUserAsync");
                return new WsResults
                {
                    Success = false,
                    ReturnCode = ReturnCodes.ApplicationError,
                    TokenValue = string.Empty
                };            
            }
        }
        #endregion

        #region Upload Dossier Files
        /// <summary>
        /// Upload Dossier Files
        /// </summary>
        /// <param name="token">String</param>
        /// <param name="dossierGuid"></param>
        /// <param name="dossierFiles">List<DossierImage></param>
        /// <returns>WsResults</returns>
        public static async Task<WsResults> UploadDossierFilesAsync(string token, string dossierGuid, List<DossierImage> dossierFiles)
        {
            // The guid is serialized as a JSON string, so the form field carries it with quotes:
            // abc is sent as "abc".
            var dossierGuidjson = JsonConvert.SerializeObject(dossierGuid);
            // The whole file list becomes one indented JSON text in the dossierFiles field, built
            // in memory before the request starts.
            var dossierFilesJson = JsonConvert.SerializeObject(dossierFiles, Formatting.Indented);
            var url = $"{Session.EndpointURL}{MethodNames.UploadDossierFiles.Value}";

            try
            {
                using (var httpClient = new HttpClient())
                {
                    // Chunked transfer encoding lets the body go out without a Content-Length
                    // header being set first.
                    httpClient.DefaultRequestHeaders.TransferEncodingChunked = true;
                    // 600000 ms is 10 minutes, five times the 120-second timeout of the other
                    // calls, for this single unretried send.
                    httpClient.Timeout = TimeSpan.FromMilliseconds(600000);
                
                    using (var request = new HttpRequestMessage(HttpMethod.Post, url))
                    {
                        request.Headers.Add(HeaderKeys.UserAgent.Value, "MobileApp");
                        request.Headers.Add(HeaderKeys.Token.Value, token);
                    
                        var content = new MultipartFormDataContent
                        {
                            {new StringContent(dossierGuidjson), "dossierGuid"},
                            {new StringContent(dossierFilesJson), "dossierFiles"}
                        };

                        request.Content = content;
                        // Sent once with no retry policy and no CopyOf. A failed upload is not
                        // repeated here, so any retry is up to the caller.
                        using var response = await httpClient.SendAsync(request);

                        // Any status other than 200 gives HttpStatusErr. TokenValue stays null on
                        // both paths.
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            return new WsResults{
                                Success = true,
                                ReturnCode = ReturnCodes.HttpStatusOk
                            };
                        }
                        
                        return new WsResults{ 
                            Success = false,
                            ReturnCode = ReturnCodes.HttpStatusErr
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged and then rethrown, so callers must handle exceptions here. The dossier
                // calls around it return ApplicationError instead.
                Log.AddErrorEntry(ex, "UploadDossierFilesAsync");
                throw ex;
            }
        }
        #endregion

        #region Update Dossier Info
        /// <summary>
        /// Update Dossier Info
        /// </summary>
        /// <param name="token">String</param>
        /// <param name="dossierObject">DossierObj</param>
        /// <returns>WsResults</returns>
        public static async Task<WsResults> UpdateDossierInfoAsync(string token, DossierObj dossierObject)
        {
            // Indented JSON in the dossierJson field; ResetDossierAsync and UpdateDossierState use
            // the same request shape and differ only in the server method name. Serialization
            // happens before the try block, so an exception from it reaches the caller instead of
            // becoming ApplicationError.
            var json = JsonConvert.SerializeObject(dossierObject, Formatting.Indented);
            var url = $"{Session.EndpointURL}{MethodNames.UpdateDossierInfo.Value}";

            try
            {
                using (var httpClient = new HttpClient())
                {
                    httpClient.Timeout = TimeSpan.FromSeconds(120);
                
                    using (var request = new HttpRequestMessage(HttpMethod.Post, url))
                    {
                        request.Headers.Add(HeaderKeys.UserAgent.Value, "MobileApp");
                        request.Headers.Add(HeaderKeys.Token.Value, token);
                    
                        var content = new MultipartFormDataContent
                        {
                            {new StringContent(json), "dossierJson"}
                        };

                        request.Content = content;

                        // Each attempt posts the same buffered dossier JSON, so an update answered
                        // outside 2xx is sent again in full, up to four sends in all.
                        using var response = await Policy.HandleResult<HttpResponseMessage>(message => !message.IsSuccessStatusCode)
                            .WaitAndRetryAsync(3, i => TimeSpan.FromSeconds(2), (result, timeSpan, retryCount, context) =>
                            {
                                result.Result?.Dispose();
                            }).ExecuteAsync(async () => await httpClient.SendAsync(await CopyOf(request)));
                        
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            return new WsResults{
                                Success = true,
                                ReturnCode = ReturnCodes.HttpStatusOk
                            };
                        }

                        return new WsResults{ 
                            Success = false,
                            ReturnCode = ReturnCodes.HttpStatusErr,
                            TokenValue = string.Empty
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "UpdateDossierInfoAsync");
                return new WsResults
                {
                    Success = false,
                    ReturnCode = ReturnCodes.ApplicationError,
                    TokenValue = string.Empty
                };
            }
        }
        #endregion

        #region Reset Dossier
        /// <summary>
        /// Reset Dossier
        /// </summary>
        /// <param name="token">String</param>
        /// <param name="dossierObject">DossierObj</param>
        /// <returns>WsResults</returns>
        public static async Task<WsResults> ResetDossierAsync(string token, DossierObj dossierObject)
        {
            // Same shape as UpdateDossierInfoAsync: indented JSON in dossierJson, posted to the
            // ResetDossier server method.
            var json = JsonConvert.SerializeObject(dossierObject, Formatting.Indented);
            var url = $"{Session.EndpointURL}{MethodNames.ResetDossier.Value}";

            try
            {
                using (var httpClient = new HttpClient())
                {
                    httpClient.Timeout = TimeSpan.FromSeconds(120);
                
                    using (var request = new HttpRequestMessage(HttpMethod.Post, url))
                    {
                        request.Headers.Add(HeaderKeys.UserAgent.Value, "MobileApp");
                        request.Headers.Add(HeaderKeys.Token.Value, token);
                    
                        var content = new MultipartFormDataContent
                        {
                            {new StringContent(json), "dossierJson"}
                        };

                        request.Content = content;

                        using var response = await Policy.HandleResult<HttpResponseMessage>(message => !message.IsSuccessStatusCode)
                            .WaitAndRetryAsync(3, i => TimeSpan.FromSeconds(2), (result, timeSpan, retryCount, context) =>
                            {
                                result.Result?.Dispose();
                            }).ExecuteAsync(async () => await httpClient.SendAsync(await CopyOf(request)));
                        
                        // Only the server side changes. Unlike AssignDossierToUserAsync, no
                        // Session state is touched on success.
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            return new WsResults{
                                Success = true,
                                ReturnCode = ReturnCodes.HttpStatusOk
                            };
                        }

                        return new WsResults{ 
                            Success = false,
                            ReturnCode = ReturnCodes.HttpStatusErr,
                            TokenValue = string.Empty
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "ResetDossierAsync");
                return new WsResults
                {
                    Success = false,
                    ReturnCode = ReturnCodes.ApplicationError,
                    TokenValue = string.Empty
                };
            }
        }
        #endregion

        #region Update Dossier State
        /// <summary>
        /// Update Dossier State
        /// </summary>
        /// <param name="token">String</param>
        /// <param name="dossierObject">DossierObj</param>
        /// <returns>WsResults</returns>
        public static async Task<WsResults> UpdateDossierState(string token, DossierObj dossierObject)
        {
            // Same request shape, sent to the UpdateDossierState server method. The method has no
            // Async suffix but still returns a Task that must be awaited.
            var json = JsonConvert.SerializeObject(dossierObject, Formatting.Indented);
            var url = $"{Session.EndpointURL}{MethodNames.UpdateDossierState.Value}";

            try
            {
                using (var httpClient = new HttpClient())
                {
                    httpClient.Timeout = TimeSpan.FromSeconds(120);
                
                    using (var request = new HttpRequestMessage(HttpMethod.Post, url))
                    {
                        request.Headers.Add(HeaderKeys.UserAgent.Value, "MobileApp");
                        request.Headers.Add(HeaderKeys.Token.Value, token);
                    
                        var content = new MultipartFormDataContent
                        {
                            {new StringContent(json), "dossierJson"}
                        };

                        request.Content = content;

                        using var response = await Policy.HandleResult<HttpResponseMessage>(message => !message.IsSuccessStatusCode)
                            .WaitAndRetryAsync(3, i => TimeSpan.FromSeconds(2), (result, timeSpan, retryCount, context) =>
                            {
                                result.Result?.Dispose();
                            }).ExecuteAsync(async () => await httpClient.SendAsync(await CopyOf(request)));
                        
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            return new WsResults{
                                Success = true,
                                ReturnCode = ReturnCodes.HttpStatusOk
                            };
                        }

                        return new WsResults{ 
                            Success = false,
                            ReturnCode = ReturnCodes.HttpStatusErr,
                            TokenValue = string.Empty
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "UpdateDossierState");
                return new WsResults
                {
                    Success = false,
                    ReturnCode = ReturnCodes.ApplicationError,
                    TokenValue = string.Empty
                };
            }
        }
        #endregion

        #region Log App Entry
        /// <summary>
        /// Log App Entry
        /// </summary>
        /// <param name="token">String</param>
        /// <param name="logObject">LogAppObj</param>
        /// <returns>WsResults</returns>
        public static async Task<WsResults> LogAppEntry(string token, LogAppObj logObject)
        {
            // The log object travels as indented JSON in a form field named logObj.
            var json = JsonConvert.SerializeObject(logObject, Formatting.Indented);
            var url = $"{Session.EndpointURL}{MethodNames.LogAppEntry.Value}";

            try
            {
                using (var httpClient = new HttpClient())
                {
                    httpClient.Timeout = TimeSpan.FromSeconds(120);
                
                    using (var request = new HttpRequestMessage(HttpMethod.Post, url))
                    {
                        request.Headers.Add(HeaderKeys.UserAgent.Value, "MobileApp");
                        request.Headers.Add(HeaderKeys.Token.Value, token);
                    
                        var content = new MultipartFormDataContent
                        {
                            {new StringContent(json), "logObj"}
                        };

                        request.Content = content;

                        // Retries apply here too: an entry answered outside 2xx is posted again,
                        // up to four sends in all.
                        using var response = await Policy.HandleResult<HttpResponseMessage>(message => !message.IsSuccessStatusCode)
                            .WaitAndRetryAsync(3, i => TimeSpan.FromSeconds(2), (result, timeSpan, retryCount, context) =>
                            {
                                result.Result?.Dispose();
                            }).ExecuteAsync(async () => await httpClient.SendAsync(await CopyOf(request)));
                        
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            return new WsResults{
                                Success = true,
                                ReturnCode = ReturnCodes.HttpStatusOk
                            };
                        }

                        return new WsResults{ 
                            Success = false,
                            ReturnCode = ReturnCodes.HttpStatusErr,
                            TokenValue = string.Empty
                        };
                    }
                }
            }
            catch (Exception)
            {
                // Don't log errors of logging
                return new WsResults
                {
                    Success = false,
                    ReturnCode = ReturnCodes.ApplicationError,
                    TokenValue = string.Empty
                };
            }
        }
        #endregion
        
        #region Log GPS Tracking
        /// <summary>
        /// Log GPS Tracking
        /// </summary>
        /// <param name="token">String</param>
        /// <param name="gps">GPSTrackingObj</param>
        /// <returns>WsResults</returns>
        public static async Task<WsResults> LogGPSTrackingAsync(string token, GPSTrackingObj gps)
        {
            // The server method LogGPSTracking comes from MethodNames.GpsTrackingInfo, and the
            // form field is gpsTrackingInfo.
            var json = JsonConvert.SerializeObject(gps, Formatting.Indented);
            var url = $"{Session.EndpointURL}{MethodNames.GpsTrackingInfo.Value}";

            try
            {
                using (var httpClient = new HttpClient())
                {
                    httpClient.Timeout = TimeSpan.FromSeconds(120);
                
                    using (var request = new HttpRequestMessage(HttpMethod.Post, url))
                    {
                        request.Headers.Add(HeaderKeys.UserAgent.Value, "MobileApp");
                        request.Headers.Add(HeaderKeys.Token.Value, token);

                        var content = new MultipartFormDataContent
                        {
                            {new StringContent(json), "gpsTrackingInfo"}
                        };
                    
                        request.Content = content;

                        using var response = await Policy.HandleResult<HttpResponseMessage>(message => !message.IsSuccessStatusCode)
                            .WaitAndRetryAsync(3, i => TimeSpan.FromSeconds(2), (result, timeSpan, retryCount, context) =>
                            {
                                result.Result?.Dispose();
                            }).ExecuteAsync(async () => await httpClient.SendAsync(await CopyOf(request)));
                        
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            return new WsResults{
                                Success = true,
                                ReturnCode = ReturnCodes.HttpStatusOk
                            };
                        }

                        return new WsResults{ 
                            Success = false,
                            ReturnCode = ReturnCodes.HttpStatusErr,
                            TokenValue = string.Empty
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                // Unlike LogAppEntry, failures here are written to the local log before
                // ApplicationError is returned.
                Log.AddErrorEntry(ex, "LogGPSTrackingAsync");
                return new WsResults
                {
                    Success = false,
                    ReturnCode = ReturnCodes.ApplicationError,
                    TokenValue = string.Empty
                };            
            }
        }
        #endregion

        #region Recognize Car Plate
        /// <summary>
        /// Recognize Car Plate
        /// </summary>
        /// <param name="base64Image">String</param>
        /// <returns>String</returns>
        public static async Task<string> RecognizeCarPlate(string base64Image)
        {
            // Goes to Session.PlateRecognitionURL rather than the API base address, so this call
            // needs neither GetServiceConfiguration nor a token.
            var url = Session.PlateRecognitionURL;

			try
            {
                using (var httpClient = new HttpClient())
                {
                    httpClient.Timeout = TimeSpan.FromSeconds(120);
                    // Added to the client's default headers, which HttpClient applies at send
                    // time. The copies from CopyOf therefore get the header without holding it
                    // themselves.
                    httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                                        
                    using (var request = new HttpRequestMessage(HttpMethod.Post, url))
                    {
                        // A fixed browser-style User-Agent is sent here in place of the MobileApp
                        // value the API calls use.
                        request.Headers.Add("User-Agent", "Mozilla/4.0 (compatible; MSIE 8.0; Windows NT 5.1; .NET CLR 1.1.4322; .NET CLR 2.0.50727; .NET CLR 3.0.4506.2152; .NET CLR 3.5.30729)");
                        
                        // The image arrives already base64-encoded and is sent as a text field,
                        // not as bytes. An empty Session.OpenALPRKey is replaced by a fixed
                        // literal; any other value is sent as is.
                        var content = new MultipartFormDataContent
                        {
                            {new StringContent(Session.OpenALPRKey == "" ? "YOUR_OPENALPR_SECRET_KEY" : Session.OpenALPRKey), "secret_key"},
                            {new StringContent("plate"), "tasks"},
                            {new StringContent("eu"), "country"},
                            {new StringContent(base64Image), "image_bytes"}
                        };

                        request.Content = content;

                        using var response = await Policy.HandleResult<HttpResponseMessage>(message => !message.IsSuccessStatusCode)
                            .WaitAndRetryAsync(3, i => TimeSpan.FromSeconds(2), (result, timeSpan, retryCount, context) =>
                            {
                                result.Result?.Dispose();
                            }).ExecuteAsync(async () => await httpClient.SendAsync(await CopyOf(request)));

                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            // The body is read as bytes and decoded as UTF-8 explicitly before
                            // parsing, whatever charset the response declares.
                            var byteArray = await response.Content.ReadAsByteArrayAsync();

                            // Only the plate member of the parsed root object is used; every other
                            // part of the answer is dropped.
                            var plate = JsonConvert.DeserializeObject<MeltaNor.Model.OpenALPR.RootObject>(Encoding.UTF8.GetString(byteArray, 0, byteArray.Length)).plate;
                            
                            // A missing plate section and an empty results list both give an empty
                            // string. A null results list makes Any() throw, which the catch also
                            // turns into an empty string.
                            if (plate != null && plate.results.Any())
                            {
                                // Takes the first result's plate text. Any further candidates in
                                // the list are ignored.
                                return plate.results.FirstOrDefault().plate;
                            }
                            return "";
                        }

                        // A non-200 final answer after the retries also yields an empty string.
                        return "";
                    }
                }
            }
			catch (Exception)
            {
                // Exceptions are not logged. An empty string is the single failure signal, the
                // same value returned when no plate is found.
                return "";
            }
        }
        #endregion
        
        #endregion

        #region Classes & Enumerations

        #region Status Codes
        /// <summary>
        /// Status Codes
        /// </summary>
        public enum ReturnCodes
        {
            /// <summary>
            /// 999 marks an exception on the client side; it is not an HTTP status.
            /// </summary>
            ApplicationError = 999,
            HttpStatusOk = 200,
            /// <summary>
            /// 400 stands for any final answer other than 200, whatever status the server actually
            /// sent.
            /// </summary>
            HttpStatusErr = 400
        }
        #endregion
        
        #region Server Method Names
        /// <summary>
        /// Method Names
        /// </summary>
        public class MethodNames
        {
            /// <summary>
            /// The private constructor limits instances to the static properties below.
            /// </summary>
            private MethodNames(string value)
            {
                Value = value;
            }

            /// <summary>
            /// Value has a public setter, but each property below builds a new instance on every
            /// read, so changing one instance's Value affects no later lookup.
            /// </summary>
            public string Value { get; set; }

            /// <summary>
            /// Each property is an expression body that constructs a fresh object on every read, so
            /// two reads never return the same reference; compare by Value.
            /// </summary>
            public static MethodNames GetUserInfo => new MethodNames("GetUserInfo");
            public static MethodNames GetCompanyAndMembersInfo => new MethodNames("GetCompanyAndMembersInfo");
            public static MethodNames GetOpenDossiers => new MethodNames("GetOpenDossiers");
            public static MethodNames AssignDossierToUser => new MethodNames("AssignDossierToUser");
            public static MethodNames UpdateUserExtendedInfo => new MethodNames("UpdateUserExtendedInfo");
            public static MethodNames UploadDossierFiles => new MethodNames("UploadDossierFiles");
            public static MethodNames UpdateDossierInfo => new MethodNames("UpdateDossierInfo");
            public static MethodNames ResetDossier => new MethodNames("ResetDossier");
            public static MethodNames UpdateDossierState => new MethodNames("UpdateDossierState");
            /// <summary>
            /// The property name and the server method differ in case: GetOpenAlprKey maps to
            /// GetOpenALPRKey.
            /// </summary>
            public static MethodNames GetOpenAlprKey => new MethodNames("GetOpenALPRKey");
            /// <summary>
            /// GpsTrackingInfo maps to the server method LogGPSTracking, not to a name matching the
            /// property.
            /// </summary>
            public static MethodNames GpsTrackingInfo => new MethodNames("LogGPSTracking");
            public static MethodNames GetConfiguration => new MethodNames("GetConfiguration");
            public static MethodNames GetTranslations => new MethodNames("GetTranslations");
            public static MethodNames LogAppEntry => new MethodNames("LogAppEntry");
        }
        #endregion

        #region Header Keys
        /// <summary>
        /// Follows the same pattern as MethodNames: a fresh instance on every read, used only
        /// through Value as a header name.
        /// </summary>
        public class HeaderKeys
        {
            private HeaderKeys(string value)
            {
                Value = value;
            }

            public string Value { get; set; }

            /// <summary>
            /// Custom header for the login token. GetServiceConfiguration, GetTokenAsync and
            /// RecognizeCarPlate do not send it.
            /// </summary>
            public static HeaderKeys Token => new HeaderKeys("token");
            /// <summary>
            /// Paired with the value MobileApp in the API calls. RecognizeCarPlate sets the same
            /// header by its literal name instead.
            /// </summary>
            public static HeaderKeys UserAgent => new HeaderKeys("User-Agent");
        }
        #endregion

        #region WS Results
        /// <summary>
        /// WS Results
        /// </summary>
        public class WsResults
        {
            /// <summary>
            /// True only for a final 200 answer.
            /// </summary>
            public bool Success { get; set; }
            /// <summary>
            /// HttpStatusOk, HttpStatusErr for any other status, or ApplicationError after an
            /// exception.
            /// </summary>
            public ReturnCodes ReturnCode { get; set; }
            /// <summary>
            /// Filled only by GetTokenAsync on success. Other methods leave it null on success and
            /// mostly set it empty on failure.
            /// </summary>
            public string TokenValue { get; set; }
        }
        #endregion
        
        #region OpenALPR KeyResults
        /// <summary>
        /// Result of GetOpenAlprKeyAsync; Keys is null whenever Success is false.
        /// </summary>
        public class OpenAlprKeyResults
        {
            public bool Success { get; set; }
            public ReturnCodes ReturnCode { get; set; }
            public OpenALPRKey Keys { get; set; }
        }
        #endregion

        #region Configuration Results
        /// <summary>
        /// Configuration Results
        /// </summary>
        public class ConfigurationResults
        {
            public bool Success { get; set; }
            public ReturnCodes ReturnCode { get; set; }
            /// <summary>
            /// Null whenever Success is false. On success, nested values arrive as JObject or
            /// JArray and scalar values as primitives.
            /// </summary>
            public Dictionary<string, object> Configurations { get; set; }
        }
        #endregion
        
        #endregion
    }
}
