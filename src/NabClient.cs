/*
 * Sends one card charge to the payment gateway and turns the outcome into a PaymentResponse for
 * Program to write out. Process sends simulate mode to Simulate, which only logs masked fields and
 * returns a dummy approval. Other modes go to SendToBank, which serialises the body once, signs
 * exactly those bytes through NabAuth, posts them, and hands the HTTP status and text to
 * MapResponse. Transport failures go to CommsFailure instead, which splits them by whether the
 * body had been written. Failure paths log with OutputWriter.ErrorPrefix and return a response
 * carrying one of OutputWriter's ErrorID codes rather than throwing.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

using Library;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace satin_nab
{
    //////////////////////////////////////////////////////////////////////
    // The NAB direct API payment call.
    //
    //   production: nabgateway-api.nab.com.au
    //   sandbox:    nabgateway-api-test.nab.com.au
    //
    // A card decline is a bank outcome, not a module failure.
    //////////////////////////////////////////////////////////////////////
    class NabClient
    {
        public const string SandboxHost = "nabgateway-api-test.nab.com.au";
        public const string ProductionHost = "nabgateway-api.nab.com.au";

        /// <summary>
        /// The same constant builds the URL and is signed as the request-resource-path claim, so
        /// the two always match.
        /// </summary>
        private const string PaymentsPath = "/pts/v2/payments";
        /// <summary>
        /// Sixty seconds, used both for the request as a whole (Timeout) and for each stream read
        /// or write (ReadWriteTimeout).
        /// </summary>
        private const int TimeoutMs = 60000;

        private readonly G _log;
        /// <summary>
        /// When set, SendToBank also logs the outgoing charge summary and the scrubbed raw
        /// response; Program sets it for test and simulate modes.
        /// </summary>
        private readonly bool _verbose;

        public NabClient(G log, bool verbose)
        {
            _log = log;
            _verbose = verbose;
        }

        //////////////////////////////////////////////////////////////////
        // The host for a mode. Returns null when there is none, so the
        // caller can fail cleanly rather than guessing a URL.
        //////////////////////////////////////////////////////////////////
        public static string HostFor(string mode)
        {
            // Only the exact lower-case strings "test" and "normal" map to a host. "simulate" and
            // anything else return null, which SendToBank reports as ErrNotImplemented.
            if (mode == "test")
            {
                return SandboxHost;
            }

            if (mode == "normal")
            {
                return string.IsNullOrEmpty(ProductionHost) ? null : ProductionHost;
            }

            return null;
        }

        public PaymentResponse Process(PaymentRequest request)
        {
            // Returns before any host lookup, signing or network call, so simulate mode does not
            // need a valid base64 secret.
            if (request.Mode == "simulate")
            {
                return Simulate(request);
            }

            return SendToBank(request);
        }

        private PaymentResponse Simulate(PaymentRequest request)
        {
            //
            // Reporting only, so the POS flow can be tested without talking
            // to NAB. Nothing is sent and all card detail is masked.
            //
            _log.WriteLog("*** SIMULATE MODE - no contact with NAB ***");
            _log.WriteLog("SIMULATED: the request below would have been sent to the bank");
            // The sandbox address is printed because only simulate mode reaches this method.
            _log.WriteLog("SIMULATED:   endpoint  = https://" + SandboxHost + PaymentsPath);
            _log.WriteLog("SIMULATED:   reference = " + request.Reference);
            _log.WriteLog("SIMULATED:   merchant  = " + request.MerchantId);
            _log.WriteLog("SIMULATED:   card      = " + Mask.Pan(request.CardNumber));
            _log.WriteLog("SIMULATED:   expiry    = " + request.ExpiryMonth + "/" + request.ExpiryYear);
            _log.WriteLog("SIMULATED:   cvv       = " + Mask.Cvv(request.Cvv)
                + (string.IsNullOrEmpty(request.Cvv) ? " (none supplied)" : ""));
            _log.WriteLog("SIMULATED:   amount    = " + request.Amount + " " + request.Currency);

            // "SIM" followed by the local time as yyyyMMddHHmmss, so two simulations in the same
            // second get the same id.
            string txnId = "SIM" + DateTime.Now.ToString("yyyyMMddHHmmss");

            _log.WriteLog("SIMULATED: returning a successful dummy transaction, txnID=" + txnId);

            // Simulated is set only here; Program uses it to tag the result line in the log.
            return new PaymentResponse()
            {
                Approved = true,
                ErrorId = 0,
                Message = "SIMULATED - no transaction was sent to NAB",
                ResponseText = "SIMULATED Approved",
                TxnId = txnId,
                Simulated = true
            };
        }

        private PaymentResponse SendToBank(PaymentRequest request)
        {
            string host = HostFor(request.Mode);

            if (host == null)
            {
                //
                // No guessed URL - fail cleanly instead.
                //
                string message = "No NAB endpoint is configured for mode=" + request.Mode + ".";
                _log.WriteLog(OutputWriter.ErrorPrefix + message);
                // Reached for any mode other than "test" or "normal", before a body is built or
                // anything is sent.
                return Fail(OutputWriter.ErrNotImplemented, message);
            }

            // Serialised once, without indentation. These exact bytes are hashed into the token's
            // digest claim and also written to the request stream, so the body must not be
            // serialised a second time between signing and sending.
            byte[] body = Encoding.UTF8.GetBytes(BuildBody(request).ToString(Formatting.None));

            string authorization;

            try
            {
                authorization = NabAuth.BuildAuthorization(
                    request.KeyId,
                    request.Secret,
                    request.MerchantId,
                    host,
                    "POST",
                    PaymentsPath,
                    body);
            }
            catch (FormatException)
            {
                // Convert.FromBase64String inside BuildAuthorization throws FormatException when
                // the secret is not valid base64. The error is reported as an authentication
                // failure, and the gateway is never contacted.
                string message = "The password is not a valid NAB shared secret (expected a base64 value).";
                _log.WriteLog(OutputWriter.ErrorPrefix + message);
                return Fail(OutputWriter.ErrAuthFailed, message);
            }

            if (_verbose)
            {
                _log.WriteLog("Sending charge to https://" + host + PaymentsPath
                    + "  ref=" + request.Reference
                    + "  card=" + Mask.Pan(request.CardNumber)
                    + "  amount=" + request.Amount + " " + request.Currency);
            }

            //
            // .NET Framework defaults to SSL3/TLS 1.0 on some installs; the
            // gateway needs 1.2.
            //
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            // The TLS 1.2 flag set just above applies to the whole process and is already in place
            // before this request opens its connection.
            HttpWebRequest http = (HttpWebRequest)WebRequest.Create(
                "https://" + host + PaymentsPath);

            http.Method = "POST";
            http.ContentType = "application/json";
            http.Timeout = TimeoutMs;
            http.ReadWriteTimeout = TimeoutMs;

            //
            // One request per process, so there is nothing to keep alive.
            //
            http.KeepAlive = false;

            // The value already carries the "Bearer " prefix added by BuildAuthorization.
            http.Headers["Authorization"] = authorization;

            // Must be set before GetRequestStream, so the declared length matches the bytes
            // written below.
            http.ContentLength = body.Length;

            //
            // A failure while sending the request body means the gateway
            // has not charged the card.
            //
            try
            {
                using (Stream stream = http.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
            }
            catch (WebException ex)
            {
                // sent is false because the body was not fully written, so CommsFailure reports
                // that the card was not charged.
                return CommsFailure(request, ex, false);
            }

            int httpStatus;
            string responseText;

            try
            {
                // GetResponse throws WebException for non-2xx statuses, so only success statuses
                // are read on this path.
                using (HttpWebResponse resp = (HttpWebResponse)http.GetResponse())
                {
                    httpStatus = (int)resp.StatusCode;
                    responseText = ReadBody(resp);
                }
            }
            catch (WebException ex)
            {
                //
                // A non-2xx status is still a usable response for many cases
                // (decline, validation error), so parse it rather than fail.
                //
                HttpWebResponse webResp = ex.Response as HttpWebResponse;

                if (webResp == null)
                {
                    // Without a response object, no HTTP reply arrived after the body went out.
                    // sent is true here, so CommsFailure decides from ex.Status whether the charge
                    // may have gone through.
                    return CommsFailure(request, ex, true);
                }

                // Disposing the error response closes its stream, even though the response came
                // from the exception.
                using (webResp)
                {
                    httpStatus = (int)webResp.StatusCode;
                    responseText = ReadBody(webResp);
                }
            }

            if (_verbose)
            {
                // The raw response can echo request data, so the card number, CVV and secret are
                // scrubbed before logging.
                _log.WriteLog("NAB responded HTTP " + httpStatus + ": "
                    + Mask.Scrub(responseText, request.CardNumber, request.Cvv, request.Secret));
            }

            return MapResponse(request, httpStatus, responseText);
        }

        /// <summary>
        /// The payment body, per NAB's direct API. The amount is a string
        /// with two decimal places.
        /// </summary>
        private static JObject BuildBody(PaymentRequest request)
        {
            // ExpiryMonth and ExpiryYear arrive already normalised by
            // PaymentRequest.TryParseExpiry to two and four digits.
            JObject card = new JObject();

            card["number"] = request.CardNumber;
            card["expirationMonth"] = request.ExpiryMonth;
            card["expirationYear"] = request.ExpiryYear;

            //
            // A missing CVV is left out of the request.
            //
            if (!string.IsNullOrEmpty(request.Cvv))
            {
                card["securityCode"] = request.Cvv;
            }

            JObject body = new JObject();

            JObject clientRef = new JObject();
            clientRef["code"] = request.Reference;
            body["clientReferenceInformation"] = clientRef;

            JObject processing = new JObject();
            processing["capture"] = true;
            processing["commerceIndicator"] = "moto";
            body["processingInformation"] = processing;

            JObject paymentInfo = new JObject();
            paymentInfo["card"] = card;
            body["paymentInformation"] = paymentInfo;

            JObject order = new JObject();
            JObject amountDetails = new JObject();
            // Amount is already a two-decimal string such as "10.50" from TryConvertAmount, so it
            // goes into the JSON as a string, not a number.
            amountDetails["totalAmount"] = request.Amount;
            amountDetails["currency"] = request.Currency;
            order["amountDetails"] = amountDetails;
            body["orderInformation"] = order;

            return body;
        }

        /// <summary>
        /// Turn a gateway response into Satin's vocabulary. Transport-level
        /// failures are handled separately - this sees an HTTP response.
        /// </summary>
        private PaymentResponse MapResponse(PaymentRequest request, int httpStatus, string text)
        {
            // Checked before parsing, because a 401 body need not be JSON and must be reported as
            // an authentication failure rather than as unreadable.
            if (httpStatus == 401)
            {
                string message = "Authentication failed - check the merchant, keyid and password values.";
                _log.WriteLog(OutputWriter.ErrorPrefix + message);
                return Fail(OutputWriter.ErrAuthFailed, message);
            }

            JObject rsp;

            try
            {
                // An empty body, or text whose top level is not a JSON object, fails here and is
                // reported as ErrUnparseableBody along with the scrubbed text.
                rsp = JObject.Parse(text);
            }
            catch (JsonException)
            {
                string message = "Could not read NAB's response (HTTP " + httpStatus + ").";
                _log.WriteLog(OutputWriter.ErrorPrefix + message + " "
                    + Mask.Scrub(text, request.CardNumber, request.Cvv, request.Secret));
                return Fail(OutputWriter.ErrUnparseableBody, message);
            }

            string status = (string)rsp["status"];
            string txnId = (string)rsp["id"];
            // The nested errorInformation values are preferred, with the top-level reason and
            // message as fallbacks. Either value may stay null.
            string reason = (string)rsp.SelectToken("errorInformation.reason") ?? (string)rsp["reason"];
            string detail = (string)rsp.SelectToken("errorInformation.message") ?? (string)rsp["message"];

            if (string.IsNullOrEmpty(status))
            {
                string message = "NAB's response had no status (HTTP " + httpStatus + ").";
                _log.WriteLog(OutputWriter.ErrorPrefix + message);
                return Fail(OutputWriter.ErrNoStatus, message);
            }

            // Status values are checked before HTTP codes, so a body with status DECLINED is
            // mapped as a decline even if the HTTP code was 400 or 5xx.
            if (status == "AUTHORIZED")
            {
                string responseCode = (string)rsp.SelectToken("processorInformation.responseCode");
                string approvalCode = (string)rsp.SelectToken("processorInformation.approvalCode");

                // With approvalCode "A1" and responseCode "00", ResponseText becomes "AUTHORIZED
                // approval A1 code 00"; a missing part is simply left out.
                return new PaymentResponse()
                {
                    Approved = true,
                    ErrorId = 0,
                    Message = "Approved",
                    ResponseText = "AUTHORIZED"
                        + (string.IsNullOrEmpty(approvalCode) ? "" : " approval " + approvalCode)
                        + (string.IsNullOrEmpty(responseCode) ? "" : " code " + responseCode),
                    TxnId = txnId
                };
            }

            // ErrorId stays 0 while Approved is false, so the output reports a working module and
            // a refused sale, and Program exits with 1.
            if (status == "DECLINED")
            {
                //
                // A declined card is a bank outcome, not a module failure.
                //
                return new PaymentResponse()
                {
                    Approved = false,
                    ErrorId = 0,
                    Message = detail ?? "Declined",
                    ResponseText = "DECLINED" + (string.IsNullOrEmpty(reason) ? "" : " " + reason),
                    TxnId = txnId
                };
            }

            // Catches HTTP 400 with any status other than the two above, and status
            // INVALID_REQUEST at any HTTP code. Details appends the per-field reasons to the
            // message.
            if (httpStatus == 400 || status == "INVALID_REQUEST")
            {
                string message = "NAB rejected the request: " + (detail ?? status) + Details(rsp);
                _log.WriteLog(OutputWriter.ErrorPrefix + message);
                return new PaymentResponse()
                {
                    Approved = false,
                    ErrorId = OutputWriter.ErrRejectedByBank,
                    Message = message,
                    ResponseText = status + (string.IsNullOrEmpty(reason) ? "" : " " + reason),
                    TxnId = txnId
                };
            }

            // For example, HTTP 502 with status SERVER_ERROR ends up here with ErrNoResponse, and
            // the message tells the operator to check the portal before retrying.
            if (httpStatus >= 500)
            {
                string message = "NAB reported a server error (HTTP " + httpStatus + "): "
                    + (detail ?? status) + ". The outcome may be unknown - verify in the NAB portal before retrying.";
                _log.WriteLog(OutputWriter.ErrorPrefix + message);
                return new PaymentResponse()
                {
                    Approved = false,
                    ErrorId = OutputWriter.ErrNoResponse,
                    Message = message,
                    ResponseText = status,
                    TxnId = txnId
                };
            }

            //
            // Any other status is reported as not approved - better a
            // declined sale than a silent success.
            //
            string otherMessage = "NAB returned status " + status
                + (string.IsNullOrEmpty(detail) ? "" : " (" + detail + ")")
                + ". Treated as not approved - verify in the NAB portal before retrying.";

            // Anything else, for example HTTP 201 with status PENDING, is logged and returned as
            // not approved with ErrUnexpectedStatus.
            _log.WriteLog(OutputWriter.ErrorPrefix + otherMessage);

            return new PaymentResponse()
            {
                Approved = false,
                ErrorId = OutputWriter.ErrUnexpectedStatus,
                Message = otherMessage,
                ResponseText = status + (string.IsNullOrEmpty(reason) ? "" : " " + reason),
                TxnId = txnId
            };
        }

        /// <summary>
        /// The gateway's "details" array, to pass the reason for a validation
        /// failure back to Satin rather than just "INVALID_REQUEST".
        /// </summary>
        private static string Details(JObject rsp)
        {
            // The "as" cast yields null when details is missing or is not an array, and Details
            // then returns an empty string.
            JArray details = rsp["details"] as JArray;

            if (details == null || details.Count == 0)
            {
                return "";
            }

            StringBuilder s = new StringBuilder(" [");

            foreach (JToken detail in details)
            {
                // The builder starts as " [" (length 2), so the separator goes before every entry
                // except the first. Two entries give " [f1 r1; f2 r2]".
                if (s.Length > 2)
                {
                    s.Append("; ");
                }

                // A missing field or reason casts to null, and Append writes nothing for it.
                s.Append((string)detail["field"]).Append(' ').Append((string)detail["reason"]);
            }

            return s.Append(']').ToString();
        }

        /// <summary>
        /// Classify a transport failure by whether the gateway can have
        /// processed the charge.
        /// </summary>
        private PaymentResponse CommsFailure(PaymentRequest request, WebException ex, bool sent)
        {
            // When sent is false, or the status means no connection was made (name or proxy name
            // resolution, connect, trust or secure-channel failure), the charge is reported as not
            // made. Any other status after the body was written, such as a timeout, is reported as
            // outcome unknown.
            bool safe = !sent
                || ex.Status == WebExceptionStatus.NameResolutionFailure
                || ex.Status == WebExceptionStatus.ConnectFailure
                || ex.Status == WebExceptionStatus.TrustFailure
                || ex.Status == WebExceptionStatus.SecureChannelFailure
                || ex.Status == WebExceptionStatus.ProxyNameResolutionFailure;

            // The exception message can contain request data, so it is scrubbed before it reaches
            // the log or the output file.
            string message = Mask.Scrub(ex.Message, request.CardNumber, request.Cvv, request.Secret);

            if (safe)
            {
                string detail = "Could not reach NAB (" + ex.Status + "): " + message
                    + ". The card was NOT charged - safe to retry.";
                _log.WriteLog(OutputWriter.ErrorPrefix + detail);
                // Reported with ErrRequestStream, and the message tells the operator a retry will
                // not double-charge.
                return Fail(OutputWriter.ErrRequestStream, detail);
            }

            string unknown = "No response from NAB (" + ex.Status + "): " + message
                + ". OUTCOME UNKNOWN - the card may have been charged. Check the NAB portal for reference "
                + request.Reference + " before retrying.";
            _log.WriteLog(OutputWriter.ErrorPrefix + unknown);
            // Includes the reference so the operator can look the transaction up before retrying.
            return Fail(OutputWriter.ErrTimeoutUnknown, unknown);
        }

        private static PaymentResponse Fail(int errorId, string message)
        {
            // Used where no transaction exists: txnID is written as "0" and responseText is left
            // blank.
            return new PaymentResponse()
            {
                Approved = false,
                ErrorId = errorId,
                Message = message,
                ResponseText = "",
                TxnId = "0"
            };
        }

        private static string ReadBody(HttpWebResponse resp)
        {
            // Decoded as UTF-8 whatever charset the response declares.
            using (Stream stream = resp.GetResponseStream())
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
