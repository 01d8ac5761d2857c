/*
 * Sends an image to the OCR.space parsing API and reports the outcome through events rather than a
 * return value. OCRImage posts the API key and the image as a base64 data URI in an asynchronous
 * form upload. The completion handler parses the JSON into OCRResponse and raises OnOCRComplete
 * with the first result's text, or OnOCRFailed with the reason. Subscribers must be attached
 * before OCRImage is called, since the result arrives later on the upload's completion callback.
 */
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Specialized;
using System.Net;
using System.Text;

namespace CalroRo.Helpers
{
    public class OCRSpaceHelper: IOCRHelper
    {
        private static readonly ILog Logger = log4net.LogManager.GetLogger(typeof(OCRSpaceHelper));

        /// <summary>
        /// Static key copied into each instance at construction, so it must be set before an
        /// instance is created; later changes do not reach existing instances.
        /// </summary>
        public static string OCR_KEY;

        private readonly string _key;
        private static readonly string _url = System.Configuration.ConfigurationManager.AppSettings["OCRSpaceAddress"] ?? "https://apipro1.ocr.space/parse/image"; // url of API

        public delegate void OCRCompleteHandder(object sender, string text);
        public event OCRCompleteHandder OnOCRComplete;

        public delegate void OCRFailedHandler(object sender, string reason);
        public event OCRFailedHandler OnOCRFailed;

        public OCRSpaceHelper()
        {
            _key = OCR_KEY;
        }

        public void OCRImage(AppKit.NSImage image)
        {
            NameValueCollection parValues = new NameValueCollection();
            parValues.Add("apikey", _key);
            parValues.Add("isOverlayRequired", "false");

            using (WebClient httpClient = new WebClient())
            {
                string encoded = ImageHelper.ImageToBase64(image);

                parValues.Add("base64image", "data:image/png;base64," + encoded);

                Logger.Debug(string.Format("OCRImage(url: {0}) base64Length: {1}", _url, encoded.Length));

                httpClient.UploadValuesCompleted += (object s, UploadValuesCompletedEventArgs e) =>
                {
                    // A transport failure is reported with the exception message and never reaches
                    // the JSON parsing below.
                    if (e.Error != null)
                    {
                        Logger.Error(string.Format("OCRImage() Failed. Reason: {0}", e.Error.Message), e.Error);
                        if (OnOCRFailed != null)
                            OnOCRFailed(s, e.Error.Message);
                        return;
                    }
                    var response = JsonConvert.DeserializeObject<OCRResponse>(httpClient.Encoding.GetString(e.Result));

                    // Exit code 1 is treated as success, and every other code is reported as a
                    // failure; the success path reads ParsedResults[0], so it expects at least one
                    // parsed result.
                    if (response.OCRExitCode == 1) // success
                    {
                        Logger.Debug(string.Format("OCR Process Complete. Time: {0}ms, Length: {1}", response.ProcessingTimeInMilliseconds, response.ParsedResults[0].ParsedText.Length));
                        if (OnOCRComplete != null)
                            OnOCRComplete(s, response.ParsedResults[0].ParsedText);
                    }
                    else
                    {
                        Logger.Error(string.Format("OCRImage() Failed. Reason: {0}", response.ErrorMessage));
                        if (OnOCRFailed != null)
                            OnOCRFailed(s, response.ErrorMessage.ToString());
                    }
                    return;
                };
                httpClient.UploadValuesAsync(new Uri(_url), parValues);

            }

        }
    }

    public class OCRResponse
    {
        public Parsedresult[] ParsedResults { get; set; }
        public int OCRExitCode { get; set; }
        public bool IsErroredOnProcessing { get; set; }
        /// <summary>
        /// Typed as object, so any JSON value deserializes into it; the failure path reports it
        /// through ToString.
        /// </summary>
        public object ErrorMessage { get; set; }
        public object ErrorDetails { get; set; }
        public string ProcessingTimeInMilliseconds { get; set; }
        public string SearchablePDFURL { get; set; }
    }

    public class Parsedresult
    {
        public Textoverlay TextOverlay { get; set; }
        public int FileParseExitCode { get; set; }
        public string ParsedText { get; set; }
        public string ErrorMessage { get; set; }
        public string ErrorDetails { get; set; }
    }

    public class Textoverlay
    {
        public Object[] Lines { get; set; }
        public bool HasOverlay { get; set; }
        public string Message { get; set; }
    }
}
