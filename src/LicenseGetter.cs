using System.Linq;
using System.Threading.Tasks;
using PuppeteerSharp;
using System.Text.Json;
using System;
using System.IO;
using System.Net.Http;

namespace UnityBuilder
{
    public static class LicenseGetter
    {
        #region Constants

        /// <summary>
        /// The license site; UNITY_LICENSE_HOST, when set, takes its place.
        /// </summary>
        static readonly string c_licenseHost = Environment.GetEnvironmentVariable("UNITY_LICENSE_HOST") ?? "https://license.unity3d.com";
        static readonly string c_licensePage = $"{c_licenseHost}/manual";
        const int c_pageTimeout = 5000;
        const int c_retryCount = 3;
        const float c_retryDelaySeconds = 1f;

        #endregion

        #region Public Methods

        public static async Task<string?> GetPersonalLicense(string licensePath, string username, string password)
        {
            // Ensure license file is readable
            if (!File.Exists(licensePath))
            {
                Debug.LogError($"Failed to find license at path: {licensePath}");
                return null;
            }
            var licenseRequest = await File.ReadAllTextAsync(licensePath);

            // Attempt license retrieval
            string? license = default;
            // Makes up to c_retryCount (3) attempts. An empty or null result counts as a failure,
            // and there is a 1 second pause between attempts but none after the last.
            foreach (var i in Enumerable.Range(0, c_retryCount))
            {
                license = await BrowserGetPersonalLicense(licenseRequest, username, password);
                if (!string.IsNullOrEmpty(license)) break;

                // Retry withour first instance
                if (i + 1 != c_retryCount)
                {
                    Console.WriteLine($"Failed at retrieving license. Waitng {c_retryDelaySeconds} seconds before retrying {c_retryCount - i - 1} more times.");
                    await Task.Delay(TimeSpan.FromSeconds(c_retryDelaySeconds));
                }
            }

            return license;
        }

        #endregion

        #region Browser Steps

        /// <summary>
        /// Gets a personal license by filing a pseudo license request with administrator credentials.
        /// </summary>
        private static async Task<string?> BrowserGetPersonalLicense(string licenseRequestData, string username, string password)
        {
            // Fetches the headless browser before each attempt.
            await new BrowserFetcher().DownloadAsync();
            
            var browser = await Puppeteer.LaunchAsync(new LaunchOptions
            {
                Headless = true,
                Args = new[] { "--disable-gpu", "--no-sandbox" }
            });

            try
            {
                // Login happens on first page
                var page = await browser.NewPageAsync();
                // Two minutes applies to every wait on this page, including navigation and
                // selectors.
                page.DefaultTimeout = 2 * 60 * 1000;    // 2 minutes
                await page.GoToAsync(c_licensePage);
                // An empty authenticator key is passed; LicensePage_Login does not read it.
                await LicensePage_Login(page, username, password, string.Empty);

                // Intercept requests
                await page.SetRequestInterceptionAsync(true);

                // Upload .alf file
                await AttachFileData(page, licenseRequestData);

                // Select license type
                await LicensePage_SelectType(page);

                // Finally, download the license
                return await LicensePage_DownloadLicense(page);
            }
            catch (Exception err)
            {
                // Any failure in the steps, including a bad HTTP status or a missing "xml" field,
                // ends up here as null, which makes the caller retry.
                Console.Error.WriteLine(err);
                return null;
            }
            finally
            {
                // Runs on success and on failure, so no browser stays open between retries.
                await browser.CloseAsync();
            }
        }

        /// <summary>
        /// Steps through the login process.
        /// </summary>
        private static async Task LicensePage_Login(IPage page, string username, string password, string authenticatorKey)
        {
            Console.WriteLine("License robot. Login...");

            // Login
            await page.WaitForSelectorAsync("#conversations_create_session_form_email");
            await page.EvaluateFunctionAsync("(x) => { document.getElementById('conversations_create_session_form_email').value = x; }", username);
            await page.EvaluateFunctionAsync("(x) => { document.getElementById('conversations_create_session_form_password').value = x; }", password);
            await page.ClickAsync("input[name=commit]");
            await page.WaitForNavigationAsync(new NavigationOptions
            {
                WaitUntil = new[] { WaitUntilNavigation.Networkidle0 }
            });
        }

        /// <summary>
        /// Modifies the request to send a message to use a personal license.
        /// </summary>
        private static async Task LicensePage_SelectType(IPage page)
        {
            Console.WriteLine("License robot. Select license type...");

            // A fixed 5 second pause before issuing the next transaction request.
            await Task.Delay(c_pageTimeout);

            // Update the license type
            EventHandler<RequestEventArgs>? onRequest = null;
            onRequest = async (sender, interceptedRequest) =>
            {
                // Unsubscribed first, so only the navigation below is rewritten and later requests
                // pass untouched.
                page.Request -= onRequest;       // Ensure this function is only run once
                var payload = new Payload
                {
                    Method = HttpMethod.Put,
                    PostData = JsonSerializer.Serialize(new { transaction = new { serial = new { type = "personal" } } }),
                    Headers = { { "Content-Type", "application/json" } }
                };
                // Turns the GET navigation into a PUT whose JSON body sets the serial type to
                // "personal".
                await interceptedRequest.Request.ContinueAsync(payload);
            };
            page.Request += onRequest;
            // Let the request send
            var response = await page.GoToAsync($"{c_licenseHost}/genesis/activation/update-transaction");
            await CheckResponse(response);
        }

        /// <summary>
        /// Downloads a license using a request file.
        /// </summary>
        private static async Task<string?> LicensePage_DownloadLicense(IPage page)
        {
            Console.WriteLine("License robot. Download license file...");

            await Task.Delay(c_pageTimeout);

            // Finally, download the license file
            EventHandler<RequestEventArgs>? onRequest = null;
            onRequest = async (sender, interceptedRequest) =>
            {
                page.Request -= onRequest;       // Ensure this function is only run once
                var payload = new Payload
                {
                    Method = HttpMethod.Post,
                    PostData = JsonSerializer.Serialize(new { }),
                    Headers = { { "Content-Type", "application/json" } }
                };
                await interceptedRequest.Request.ContinueAsync(payload);
            };
            page.Request += onRequest;
            // Let the request send
            var response = await page.GoToAsync($"{c_licenseHost}/genesis/activation/download-license");
            await CheckResponse(response);

            // Download Response
            var licenseData = await response.TextAsync();
            // The response is expected to be JSON with a string "xml" property. GetProperty throws
            // KeyNotFoundException when it is absent.
            var jsonDoc = JsonDocument.Parse(licenseData).RootElement;

            // Attempt to find xml
            jsonDoc = jsonDoc.GetProperty("xml");

            return jsonDoc.GetString();
        }

        /// <summary>
        /// Given a request .alf file upload it to the Unity license webpage.
        /// </summary>
        private static async Task AttachFileData(IPage page, string licenseRequestData)
        {
            Console.WriteLine("License robot. Attach license request file...");

            await Task.Delay(c_pageTimeout);

            // Set file to request data
            EventHandler<RequestEventArgs>? onRequest = null;
            onRequest = async (sender, interceptedRequest) => 
            {
                page.Request -= onRequest;       // Ensure this function is only run once
                var payload = new Payload
                {
                    Method = HttpMethod.Post,
                    PostData = licenseRequestData,
                    Headers = { { "Content-Type", "text/xml" } }
                };
                // Sends the raw .alf contents as the text/xml body of the create-transaction POST.
                await interceptedRequest.Request.ContinueAsync(payload);
            };
            page.Request += onRequest;
            // Let the request send
            var response = await page.GoToAsync($"{c_licenseHost}/genesis/activation/create-transaction");
            await CheckResponse(response);
        }

        /// <summary>
        /// Checks if the response was ok
        /// Otherwise will throw an exception
        /// </summary>
        private static async Task CheckResponse(IResponse response)
        {
            if (!response.Ok)
            {
                Console.WriteLine(await response.TextAsync());
                // Logs the body first so the server's reason is visible, then throws to abort the
                // remaining steps.
                throw new HttpRequestException(response.StatusText);
            }
        }

        #endregion
    }
}
