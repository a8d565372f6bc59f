/*
 * Provides HttpClient helpers that build GET and POST requests with optional query strings and
 * headers, send them, and read JSON replies. The GET helpers route through SendRequestAsync, which
 * throws on any non-2xx status. The POST helpers send directly and leave status handling to the
 * JSON reader. The KioskApiResult helpers turn a BaseApiResponse into a result with Error set.
 * They fill Data only on success, copy the message and code from an ErrorResponse, and throw
 * ServerCommunicationException for any other non-Ok body.
 */
using System.Security.Cryptography.X509Certificates;
using Galdelin.Kiosk.Integration.Api.Encryption;
using Galdelin.Kiosk.Modules.Connection.Extensions;
using Microsoft.AspNetCore.WebUtilities;
using Garvifen.BusinessObjects.KioskApi;
using Garvifen.BusinessObjects.KioskApi.Contracts.Responses;
using Garvifen.BusinessObjects.KioskApi.Contracts.Responses.Client;

namespace Galdelin.Kiosk.Integration.Api.Extensions
{
    public static class HttpClientExtensions
    {
        /// <summary>
        /// Deserializes only after SendRequestAsync has confirmed a 2xx status, so an HTTP failure
        /// surfaces as HttpRequestException rather than as a typed error body.
        /// </summary>
        public static async Task<TResponse> GetAsync<TResponse>(this HttpClient httpClient, string baseUrl,
            Dictionary<string, string>? queryParams = null, Dictionary<string, string>? headers = null, CancellationToken cancellationToken = default)
        {
            var request = CreateRequest(baseUrl, HttpMethod.Get, queryParams, headers);

            var response = await httpClient.SendRequestAsync(request, cancellationToken);
            return await response.ReadJsonAsync<TResponse>(cancellationToken);
        }

        /// <summary>
        /// This helper applies two checks in sequence. A non-2xx HTTP status throws before any
        /// mapping, and a 2xx reply whose ResponseCode is not Ok becomes an error result or a
        /// ServerCommunicationException.
        /// </summary>
        public static async Task<KioskApiResult<TResponse>> GetAndCheckResponseAsync<TResponse>(this HttpClient httpClient,string baseUrl, 
            Dictionary<string, string>? queryParams = null, Dictionary<string, string>? headers = null, CancellationToken cancellationToken = default)
            where TResponse : BaseApiResponse
        {
            var request = CreateRequest(baseUrl, HttpMethod.Get, queryParams, headers);
            var response = await httpClient.SendRequestAsync(request, cancellationToken);
            var data = await response.ReadJsonAsync<TResponse>(cancellationToken);
            return await response.GetKioskApiResultAsync(data, cancellationToken);
        }

        /// <summary>
        /// Uses plain SendAsync, which does not throw on error status codes. Any status
        /// interpretation is therefore left to ReadKioskApiResultJsonAsync.
        /// </summary>
        public static async Task<KioskApiResult<TResponse>> PostAndCheckResponseAsync<TResponse, TRequest>(this HttpClient httpClient,string baseUrl,TRequest requestData, Dictionary<string, string>? headers = null, CancellationToken cancellationToken = default)
            where TResponse : BaseApiResponse
        {
            var content = JsonContent.Create(requestData);

            var request = new HttpRequestMessage(HttpMethod.Post, baseUrl);
            request.Content = content;
            if (headers != null)
            {
                foreach (var header in headers)
                {
                    // The bool result is ignored, so a name that cannot go on request headers,
                    // such as Content-Type, is dropped without notice. Values are not
                    // format-checked.
                    request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }

            var response = await httpClient.SendAsync(request, cancellationToken);

            return await response.ReadKioskApiResultJsonAsync<TResponse>(cancellationToken);
        }

        /// <summary>
        /// This helper has no status check and no ResponseCode mapping. The body is deserialized as
        /// TResponse whatever the HTTP outcome.
        /// </summary>
        public static async Task<TResponse> PostAsync<TResponse, TRequest>(this HttpClient httpClient, string baseUrl, TRequest requestData, Dictionary<string, string>? headers = null, CancellationToken cancellationToken = default) 
            where TResponse : BaseApiResponse
        {
            var content = JsonContent.Create(requestData);

            var request = new HttpRequestMessage(HttpMethod.Post, baseUrl);
            request.Content = content;
            if (headers != null)
            {
                foreach (var header in headers)
                {
                    request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }

            var response = await httpClient.SendAsync(request, cancellationToken);
            return await response.ReadJsonAsync<TResponse>(cancellationToken);
        }

        /// <summary>
        /// Returns the raw response without checking its status. The certificate is attached only
        /// when given, and otherwise whatever default the pipeline uses applies.
        /// </summary>
        public static Task<HttpResponseMessage> PostAsJsonWithCertificateAsync<T>(
            this HttpClient client,
            string requestUri,
            T value,
            X509Certificate2? overrideCertificate = null,
            CancellationToken cancellationToken = default)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, requestUri)
            {
                Content = JsonContent.Create(value)
            };

            if (overrideCertificate != null)
            {
                request.SetOverrideCertificate(overrideCertificate);
            }

            return client.SendAsync(request, cancellationToken);
        }

        /// <summary>
        /// Data stays unset when Error is true, so callers must read ErrorInfo instead of Data in
        /// that case.
        /// </summary>
        public static KioskApiResult<T> GetKioskApiResult<T>(this T response) where T : BaseApiResponse
        {
            var apiResult = new KioskApiResult<T>(response.GetBaseKioskApiResult());

            if (!apiResult.Error)
            {
                apiResult.Data = response;
            }

            return apiResult;
        }

        /// <summary>
        /// There are three outcomes. Ok gives a success result; an ErrorResponse gives an error
        /// carrying its message and code cast to ApiStatusCode; anything else throws. For example,
        /// a plain TResponse with a non-Ok ResponseCode throws with an empty message and status
        /// 500.
        /// </summary>
        public static KioskApiResult GetBaseKioskApiResult(this BaseApiResponse response)
        {
            if (response.ResponseCode == (int)ApiStatusCode.Ok)
            {
                return new KioskApiResult { Error = false };
            }

            var error = response as ErrorResponse;
            if (error != null)
            {
                return new KioskApiResult
                {
                    Error = true,
                    ErrorInfo = new KioskApiError
                    {
                        Message = error.Message,
                        StatusCode = (ApiStatusCode)error.ResponseCode
                    }
                };
            }

            throw new ServerCommunicationException(string.Empty, System.Net.HttpStatusCode.InternalServerError);
        }

        /// <summary>
        /// Mirrors GetKioskApiResult but goes through the async base check, so an error result also
        /// carries the raw body text.
        /// </summary>
        public static async Task<KioskApiResult<T>> GetKioskApiResultAsync<T>(this HttpResponseMessage response, T data, CancellationToken token = default)
            where T : BaseApiResponse
        {
            var baseResult = await response.GetBaseKioskApiResultAsync(data, token);
            var apiResult = new KioskApiResult<T>(baseResult);

            if (!apiResult.Error)
            {
                apiResult.Data = data;
            }

            return apiResult;
        }

        public static async Task<KioskApiResult> GetBaseKioskApiResultAsync(
            this HttpResponseMessage response, 
            BaseApiResponse responseData, 
            CancellationToken token = default)
        {
            // Ok is decided from the deserialized ResponseCode, not from the HTTP status line.
            if (responseData.ResponseCode == (int)ApiStatusCode.Ok)
            {
                return new KioskApiResult { Error = false };
            }

            var error = responseData as ErrorResponse;
            if (error != null)
            {
                return new KioskApiResult
                {
                    Error = true,
                    ErrorInfo = new KioskApiError
                    {
                        Message = error.Message,
                        StatusCode = (ApiStatusCode)error.ResponseCode,
                        RawResponse = await response.Content.ReadAsStringAsync(token)
                    }
                };
            }

            //error fetching data. handling as error, but default case
            var responseString = await response.Content.ReadAsStringAsync(token);
            // The unmatched case keeps the response text in the exception, unlike the synchronous
            // variant, which passes an empty string.
            throw new ServerCommunicationException(responseString, System.Net.HttpStatusCode.InternalServerError);
        }
        

        private static HttpRequestMessage CreateRequest(
            string baseUrl, 
            HttpMethod httpMethod,
            Dictionary<string, string>? queryParams = null, 
            Dictionary<string, string>? headers = null)
        {
            // AddQueryString URL-encodes and appends each pair; for example, "/items" with {id:
            // "5"} becomes "/items?id=5", and a URL that already has a "?" gets "&id=5".
            var url = queryParams != null 
                ? QueryHelpers.AddQueryString(baseUrl, queryParams) 
                : baseUrl;
            var request = new HttpRequestMessage(httpMethod, url);

            if (headers != null)
            {
                foreach (var header in headers)
                {
                    request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }

            return request;
        }

        public static async Task<HttpResponseMessage> SendRequestAsync(
            this HttpClient httpClient, 
            HttpRequestMessage request, 
            CancellationToken token = default)
        {
            var response = await httpClient.SendAsync(request, token);

            // The response is disposed first because EnsureSuccessStatusCode throws for this case
            // and the caller never receives the object to dispose it.
            if (!response.IsSuccessStatusCode)
                response.Dispose(); //the caller gets only the exception below
            response.EnsureSuccessStatusCode(); //process only succeded request
            return response;
        }
    }
}
