/*
 * Validates a license key through a chain of checks that stops at the first failure: an empty
 * check, a format check, a lookup on the license server, and an expiration check. The server
 * lookup fetches JSON over HTTP and maps a non-success status to NotFound, and any exception to a
 * server error carrying the exception text. validate runs this chain and wraps any license error
 * into an application error.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using FSharp.Json;

using NBomber.Extensions.Internal;
using NBomber.Contracts.Internal;


namespace NBomber.Domain
{

internal static partial class License
{
    internal static partial class Validation
    {
        internal static Microsoft.FSharp.Core.FSharpResult<string, Errors.LicenseError> checkOnEmpty(string license)
        {
            if (string.IsNullOrWhiteSpace(license))
            {
                return Microsoft.FSharp.Core.FSharpResult<string, Errors.LicenseError>.NewError(Errors.LicenseError.LicenseEmpty);
            }
            else
            {
                return Microsoft.FSharp.Core.FSharpResult<string, Errors.LicenseError>.NewOk(license);
            }
        }

        internal static System.Threading.Tasks.Task<Microsoft.FSharp.Core.FSharpResult<LicenseResponse, Errors.LicenseError>> checkOnLicenseServer(string license)
        {
            // With no synchronization context and the default scheduler current, the request runs
            // directly. Otherwise Task.Run moves it to the thread pool, so its awaits don't resume
            // on the caller's context.
            if (SynchronizationContext.Current == null && TaskScheduler.Current == TaskScheduler.Default)
                return requestLicense(license);
            else
                return Task.Run(() => requestLicense(license));
        }

        private static async System.Threading.Tasks.Task<Microsoft.FSharp.Core.FSharpResult<LicenseResponse, Errors.LicenseError>> requestLicense(string license)
        {
            try
            {
                // The license key becomes the last path segment of the base address.
                var url = System.IO.Path.Combine("https://licensing.example/api/v2/business-licenses", license);
                var client = new HttpClient();
                var response = await client.GetAsync(url);
                var jsonData = await response.Content.ReadAsStringAsync();
                // The body is deserialized before the status is checked. If an error response's
                // body fails to parse, the exception is caught below and reported as a server
                // error, not NotFound.
                var data = Json.deserializeEx<LicenseResponse>(JsonExt.parseSettings, jsonData);
                if (response.IsSuccessStatusCode)
                    return Microsoft.FSharp.Core.FSharpResult<LicenseResponse, Errors.LicenseError>.NewOk(data);
                else
                    return Microsoft.FSharp.Core.FSharpResult<LicenseResponse, Errors.LicenseError>.NewError(Errors.LicenseError.NotFound);
            }
            catch (Exception exn)
            {
                return Microsoft.FSharp.Core.FSharpResult<LicenseResponse, Errors.LicenseError>.NewError(Errors.LicenseError.NewLicenseServerError(exn.ToString()));
            }
        }

        internal static Microsoft.FSharp.Core.FSharpResult<LicenseResponse, Errors.LicenseError> checkExpiration(DateTime currentTime, LicenseResponse license)
        {
            var timeTillExpires = license.ud - currentTime;
            // TimeSpan.Days is whole days truncated toward zero. For example, 23 hours left gives
            // Days = 0, which counts as Expired. Only a full day or more of validity passes.
            if (timeTillExpires.Days > 0)
                return Microsoft.FSharp.Core.FSharpResult<LicenseResponse, Errors.LicenseError>.NewOk(license);
            else
                return Microsoft.FSharp.Core.FSharpResult<LicenseResponse, Errors.LicenseError>.NewError(Errors.LicenseError.Expired);
        }

        /// <summary>
        /// Lifting LicenseError into AppError.License gives callers a single error type to handle.
        /// </summary>
        internal static async System.Threading.Tasks.Task<Microsoft.FSharp.Core.FSharpResult<LicenseResponse, Errors.AppError>> validate(DateTime currentTime, string license)
        {
            var result = await checkLicense(currentTime, license);
            if (result.IsOk)
                return Microsoft.FSharp.Core.FSharpResult<LicenseResponse, Errors.AppError>.NewOk(result.ResultValue);
            else
                return Microsoft.FSharp.Core.FSharpResult<LicenseResponse, Errors.AppError>.NewError(Errors.AppError.NewLicense(result.ErrorValue));
        }

        private static async System.Threading.Tasks.Task<Microsoft.FSharp.Core.FSharpResult<LicenseResponse, Errors.LicenseError>> checkLicense(DateTime currentTime, string license)
        {
            // The local checks run before the network call, so an empty or malformed key never
            // reaches the server.
            var emptyResult = checkOnEmpty(license);
            if (!emptyResult.IsOk)
                return Microsoft.FSharp.Core.FSharpResult<LicenseResponse, Errors.LicenseError>.NewError(emptyResult.ErrorValue);

            var formatResult = checkFormat(license);
            if (!formatResult.IsOk)
                return Microsoft.FSharp.Core.FSharpResult<LicenseResponse, Errors.LicenseError>.NewError(formatResult.ErrorValue);

            var serverResult = await checkOnLicenseServer(license);
            if (!serverResult.IsOk)
                return Microsoft.FSharp.Core.FSharpResult<LicenseResponse, Errors.LicenseError>.NewError(serverResult.ErrorValue);

            // Expiration is judged against the caller-supplied currentTime rather than the clock,
            // which keeps this step testable.
            return checkExpiration(currentTime, serverResult.ResultValue);
        }
    }
}


}
