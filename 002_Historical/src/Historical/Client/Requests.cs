/*
 * Builds historical market-data queries (end-of-day, latest end-of-day, minute bars, Form T minute
 * bars, nearby minute bars and ticks) and turns the server's response text into record objects.
 * Each request type overrides ValidateParameters to pick its handler through ResolveServer and add
 * its own arguments to the URL built by the base Request. GetResponse then runs that URL
 * synchronously under an en-US thread culture and dispatches on the download format to a CSV or
 * XML parser. ProcessAsyncResponse instead parses chunks handed in by the base class and treats a
 * null buffer as the end of the stream. The parsers share these rules: a first non-blank line
 * whose first ten characters contain "error" means a server error, unparseable lines are logged
 * and skipped, and AdjustTimestamps moves each timestamp back one hour before it is used.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace velroria.Historical.Client
{
    /// <summary>
    /// Historical data request class for EOD (end-of-day) data.
    /// </summary>
    public class EODRequest : Request
    {
        /// <summary>
        /// The selected end-of-day data kind; its ToString() text, lower-cased, becomes the
        /// "&amp;data=" argument in ValidateParameters.
        /// </summary>
        protected EODData _data;

        /// <summary>
        /// Desired data.
        /// </summary>
        public EODData Data
        {
            get { return _data; }
            set { _data = value; }
        }

        /// <summary>
        /// Overloaded constructor.
        /// </summary>
        /// <param name="data">Desired data.</param>
        public EODRequest(EODData data)
        {
            // Only the data selector is set here; server, symbol, date range and download format
            // are fields inherited from Request.
            _data = data;
        }

        /// <summary>
        /// Downloads the whole response with GetWebResponse, splits it on '\n' and builds one
        /// EODRecord per non-blank line. Records are kept only if their timestamp lies inside the
        /// inclusive _start.._end range. An empty response yields an empty list, not null. Lines
        /// that fail to parse are traced and skipped, so the list can be shorter than the number of
        /// lines. Only a server error line aborts the whole call.
        /// </summary>
        protected List<IRecord> GetCsvResponse(string url)
        {
            string sResp = GetWebResponse(url);
            List<IRecord> rList = new List<IRecord>();
            // True until the first non-blank line has been seen; only that line is checked for a
            // server error.
            bool first = true;

            foreach (string line in sResp.Split('\n'))
            {
                try
                {
                    // A CRLF response leaves a trailing '\r' on each line, and a line holding only
                    // "\r" is skipped here because its trimmed length is 0.
                    if (!string.IsNullOrEmpty(line) && line.Trim().Length > 0)
                    {
                        // Math.Min keeps Substring in range for short lines. For example, "err"
                        // (length 3) takes Substring(0, 3), while "Error: bad symbol" takes
                        // "error: bad", which contains "error" and so throws.
                        if (first && line.Substring(0, Math.Min(10, line.Length)).ToLower().Contains("error"))
                        {
                            if (Connection.TraceErrors)
                                System.Diagnostics.Trace.TraceError(
                                    "Error returned by server: {0}", line);

                            throw new HistoricalServerException(line.Trim());
                        }

                        // From here on, a later line that starts with "error" is handed to the
                        // record constructor rather than treated as a server error.
                        first = false;
                        EODRecord r = new EODRecord(line);

                        // Both bounds are inclusive, so a record stamped exactly at _start or _end
                        // is kept.
                        if (r.Timestamp >= this._start && r.Timestamp <= this._end)
                            rList.Add(r);
                        else
                        {
                            if (Connection.TraceWarnings)
                                System.Diagnostics.Trace.TraceWarning(
                                    "Record outside request bounds: {0}", line);
                        }
                    }
                }
                catch (HistoricalServerException hse)
                {
                    // Rethrown here so that the general catch below, which swallows per-line
                    // failures, does not absorb the server error.
                    throw hse;
                }
                catch (Exception ex)
                {
                    // Any other per-line failure, such as a malformed field in the record
                    // constructor, is only traced, and the loop moves on to the next line.
                    if (Connection.TraceErrors)
                        System.Diagnostics.Trace.TraceError(
                            "Error creating historical data record: {0}\n- Line: {1}",
                            ex.Message, string.IsNullOrEmpty(line) ? "NULL" : line);
                }
            }

            return rList;
        }

        protected List<IRecord> GetXmlResponse(string url)
        {
            // EOD xml not supported yet.
            return null;
        }

        List<IRecord> GetBinResponse(string url)
        {
            // EOD binary not supported.
            return null;
        }

        /// <summary>
        /// Returns the URL that ValidateParameters would build, or an empty string if building it
        /// throws, so callers never see a parameter exception from here.
        /// </summary>
        protected override string GetQueryString()
        {
            string query = string.Empty;
            try
            {
                query = ValidateParameters(this._server);
            }
            catch
            {
                query = string.Empty;
            }
            return query;
        }

        /// <summary>
        /// The base Request builds the common URL on the resolved server. The data argument is
        /// appended only when that URL is non-empty, so an invalid base result stays empty rather
        /// than becoming just "&amp;data=...".
        /// </summary>
        protected override string ValidateParameters(string server)
        {
            // Chooses the end-of-day handler; LatestEODRequest calls ResolveServer with its own
            // handler first and then passes the result into this method.
            server = ResolveServer(server, "historical", "queryeod.ashx");
            string url = base.ValidateParameters(server);
            if (!string.IsNullOrEmpty(url))
                url += "&data=" + this._data.ToString().ToLower();

            return url;
        }

        /// <summary>
        /// The query runs synchronously. The URL is built first, so parameter errors are wrapped
        /// below before the thread culture is touched. The result is CSV-parsed records for the Csv
        /// format and null for any other format. A HistoricalServerException reaches the caller as
        /// itself; every other failure is wrapped in a generic Exception with the original as
        /// InnerException.
        /// </summary>
        public override List<IRecord> GetResponse()
        {
            List<IRecord> rList = null;
            try
            {
                string url = ValidateParameters(this._server);
                if (Connection.TraceInfo)
                    System.Diagnostics.Trace.TraceInformation(
                        "Executing historical data query...\n- Query: {0}", url);

                // Force en-US culture
                System.Globalization.CultureInfo ci;
                // The original culture is captured before the switch so the finally block can put
                // it back. During the query, culture-sensitive number and date handling follows
                // en-US rules.
                try
                {
                    ci = System.Threading.Thread.CurrentThread.CurrentCulture;
                    System.Threading.Thread.CurrentThread.CurrentCulture =
                        new System.Globalization.CultureInfo("en-US");
                }
                catch (Exception ex)
                {
                    // If this throws, ci was never assigned, but control leaves before the finally
                    // block below is entered, so the restore never runs with an unset value. The
                    // catch at the end of the method wraps this exception a second time.
                    throw new Exception("Error setting culture info to 'en-US' in current thread", ex);
                }

                try
                {
                    // Only Csv is handled for end-of-day data; every other format value falls to
                    // the default and yields null.
                    switch (this._downloadFormat)
                    {
                        case DownloadFormat.Csv:
                            rList = GetCsvResponse(url);
                            break;

                        default:
                            rList = null;
                            break;
                    }
                }
                finally
                {
                    // Restore original culture
                    try
                    {
                        // Running in finally restores the caller's culture even when the parser
                        // throws, including on a server error.
                        System.Threading.Thread.CurrentThread.CurrentCulture = ci;
                    }
                    catch (Exception ex)
                    {
                        // An exception thrown here replaces whatever exception was already leaving
                        // the try block.
                        throw new Exception("Error restoring culture info to '" + ci.Name + "' in current thread", ex);
                    }
                }
            }
            catch (HistoricalServerException hse)
            {
                // Lets callers catch the server's own error message by type instead of digging
                // through InnerException.
                throw hse;
            }
            catch (Exception ex)
            {
                // Everything else, including culture failures and web errors, surfaces as one
                // generic exception with the cause kept as InnerException.
                throw new Exception("Error retrieving response from the server", ex);
            }

            return rList;
        }

        /// <summary>
        /// The base class calls this for each received chunk, and with a null buffer at the end. A
        /// chunk is decoded as ASCII from bytes 0..size-1 and parsed line by line like
        /// GetCsvResponse, but each record is pushed through ProcessNewRecord instead of being
        /// collected. Errors are reported through request status rather than exceptions. Because
        /// 'first' is local, the server-error check applies to the first non-blank line of every
        /// chunk.
        /// </summary>
        protected override void ProcessAsyncResponse(byte[] buf, int size)
        {
            if (buf != null)
            {
                bool first = true;
                string sResp = Encoding.ASCII.GetString(buf, 0, size);
                foreach (string line in sResp.Split('\n'))
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(line) && line.Trim().Length > 0)
                        {
                            if (first && line.Substring(0, Math.Min(10, line.Length)).ToLower().Contains("error"))
                            {
                                if (Connection.TraceErrors)
                                    System.Diagnostics.Trace.TraceError(
                                        "Error returned by server: {0}", line);

                                // Marks the request as failed with the trimmed server text and
                                // stops processing the rest of this chunk; nothing is thrown on
                                // the asynchronous path.
                                SetErrorStatus(line.Trim());
                                return;
                            }

                            first = false;
                            EODRecord r = new EODRecord(line);

                            if (r.Timestamp >= this._start && r.Timestamp <= this._end)
                                ProcessNewRecord(r);
                            else
                            {
                                if (Connection.TraceWarnings)
                                    System.Diagnostics.Trace.TraceWarning(
                                        "Record outside request bounds: {0}", line);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        if (Connection.TraceErrors)
                            System.Diagnostics.Trace.TraceError(
                                "Error creating historical data record: {0}\n- Line: {1}",
                                ex.Message, string.IsNullOrEmpty(line) ? "NULL" : line);
                    }
                }
            }
            else
            {
                // The end of the stream is signalled to listeners with a null record. Status
                // becomes Successful only if nothing earlier set Canceled or Error, so a prior
                // failure is not overwritten.
                ProcessNewRecord(null);
                if (this.Status != RequestStatus.Canceled && this.Status != RequestStatus.Error)
                    SetStatus(RequestStatus.Successful);
            }
        }
    }

    /// <summary>
    /// Historical data request class for latest EOD (end-of-day) data.
    /// </summary>
    public class LatestEODRequest : EODRequest
    {
        /// <summary>
        /// Overloaded constructor.
        /// </summary>
        /// <param name="data">Desired data.</param>
        public LatestEODRequest(EODData data)
            : base(data)
        { }

        /// <summary>
        /// Uses the latest-end-of-day handler and clears the lower date bound, then passes the
        /// server to EODRequest.ValidateParameters, which adds "&amp;data=". Finally the symbol
        /// argument is renamed from "symbol" to "symbols" for this handler.
        /// </summary>
        protected override string ValidateParameters(string server)
        {
            server = ResolveServer(server, "historical", "querylatesteod.ashx");
            // The lower bound is reset on the object itself before the base URL is built. It also
            // stays reset for the range checks in the parsers, so every record passes the lower
            // bound (Timestamp >= DateTime.MinValue).
            this._start = DateTime.MinValue;
            string url = base.ValidateParameters(server);
            // String replacement on the finished URL. For example, "...&symbol=ABC&data=x" becomes
            // "...&symbols=ABC&data=x".
            url = url.Replace("&symbol=", "&symbols=");
            return url;
        }
    }

    /// <summary>
    /// Historical data request class for minute bars.
    /// </summary>
    public class MinuteRequest : Request
    {
        #region class members
        /// <summary>
        /// Bar width in minutes. It is sent only when greater than 1, so 0, 1 or a negative value
        /// leave the "interval" argument off the URL.
        /// </summary>
        protected short _interval;
        /// <summary>
        /// When true, "&amp;formt=true" is appended to the query; when false, nothing is sent.
        /// </summary>
        protected bool _formT;
        #endregion

        #region public class methods

        /// <summary>
        /// Minute bar interval in minutes.
        /// </summary>
        public short Interval
        {
            get { return _interval; }
            set { _interval = value; }
        }

        /// <summary>
        /// Minute bar Form T flag.  Default is false.
        /// </summary>
        public bool FormT
        {
            get { return _formT; }
            set { _formT = value; }
        }

        #endregion

        #region protected class methods

        /// <summary>
        /// Works like the end-of-day CSV parser, with two differences. A '*' in the symbol switches
        /// the record type to IntradayRecord, and the optional one-hour shift is applied before the
        /// range check, so the bounds compare adjusted times. Example: a bar stamped 10:00 with
        /// adjustment on becomes 09:00 and is kept when _end is 09:30.
        /// </summary>
        protected virtual List<IRecord> GetCsvResponse(string url)
        {
            string sResp = GetWebResponse(url);
            List<IRecord> rList = new List<IRecord>();
            // Read once so the whole response uses a single setting, even if the property changes
            // while parsing.
            bool adjTime = AdjustTimestamps;
            bool first = true;

            foreach (string line in sResp.Split('\n'))
            {
                try
                {
                    if (!string.IsNullOrEmpty(line) && line.Trim().Length > 0)
                    {
                        if (first && line.Substring(0, Math.Min(10, line.Length)).ToLower().Contains("error"))
                        {
                            if (Connection.TraceErrors)
                                System.Diagnostics.Trace.TraceError(
                                    "Error returned by server: {0}", line);

                            throw new HistoricalServerException(line.Trim());
                        }

                        first = false;
                        IMinute m;
                        // If _symbol is null, this throws inside the per-line try, so each line is
                        // traced and skipped and an empty list is returned.
                        if (_symbol.Contains("*"))
                        {
                            IntradayRecord ir = new IntradayRecord(line);
                            if (adjTime)
                                ir.Timestamp = ir.Timestamp.AddHours(-1);
                            m = ir;
                        }
                        else
                        {
                            Minute mr = new Minute(line);
                            if (adjTime)
                                mr.Timestamp = mr.Timestamp.AddHours(-1);
                            m = mr;
                        }

                        // The comparison goes through the IMinute interface, so both record types
                        // share the same inclusive range filter.
                        if (m.Timestamp >= this._start && m.Timestamp <= this._end)
                            rList.Add(m);
                        else
                        {
                            if (Connection.TraceWarnings)
                                System.Diagnostics.Trace.TraceWarning(
                                    "Record outside request bounds: {0}", line);
                        }
                    }
                }
                catch (HistoricalServerException hse)
                {
                    throw hse;
                }
                catch (Exception ex)
                {
                    if (Connection.TraceErrors)
                        System.Diagnostics.Trace.TraceError(
                            "Error creating historical data record: {0}\n- Line: {1}",
                            ex.Message, string.IsNullOrEmpty(line) ? "NULL" : line);
                }
            }

            return rList;
        }

        /// <summary>
        /// Parses the whole response as an XML document. Malformed XML throws from LoadXml and
        /// propagates to GetResponse, where it is wrapped. Returns null if the document has no
        /// "data" element, or a possibly empty list if it does. Unlike the CSV path, records here
        /// are not filtered by the date range.
        /// </summary>
        protected virtual List<IRecord> GetXmlResponse(string url)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(GetWebResponse(url));
            // "//data" picks the first element named "data" anywhere in the document, not only at
            // the root.
            XmlNode rootNode = doc.SelectSingleNode("//data");
            List<IRecord> rList = null;
            if (rootNode != null)
            {
                rList = new List<IRecord>();
                bool adjTime = AdjustTimestamps;
                foreach (XmlNode child in rootNode.ChildNodes)
                {
                    // Lower-casing makes the "minute" match case-insensitive. Text and comment
                    // nodes have names such as "#text", so they fall through the switch and are
                    // ignored without a cast.
                    string name = child.Name.ToLower();

                    switch (name)
                    {
                        case "minute":              // minute bar data element
                            try
                            {
                                IMinute m;
                                if (_symbol.Contains("*"))
                                {
                                    IntradayRecord ir = new IntradayRecord((XmlElement)child);
                                    if (adjTime)
                                        ir.Timestamp = ir.Timestamp.AddHours(-1);
                                    m = ir;
                                }
                                else
                                {
                                    Minute mr = new Minute((XmlElement)child);
                                    if (adjTime)
                                        mr.Timestamp = mr.Timestamp.AddHours(-1);
                                    m = mr;
                                }
                                rList.Add(m);
                            }
                            catch (Exception ex)
                            {
                                if (Connection.TraceErrors)
                                    System.Diagnostics.Trace.TraceError(
                                        "Error creating historical data record: {0}\n- Xml: {1}",
                                        ex.Message, child.OuterXml);
                            }
                            break;
                    }
                }
            }
            return rList;
        }

        /// <summary>
        /// Treats each character of the response as one byte (its low 8 bits) and cuts the text
        /// into fixed 30-byte records. A trailing partial record is ignored: a 95-character
        /// response gives records at offsets 0, 30 and 60, and the last 5 characters are dropped.
        /// Fewer than 30 characters returns null. A Minute is always built, whatever the symbol,
        /// and no range filter is applied.
        /// </summary>
        protected virtual List<IRecord> GetBinResponse(string url)
        {
            string sResp = GetWebResponse(url);
            List<IRecord> rList = null;

            if (!string.IsNullOrEmpty(sResp) && sResp.Length >= 30)
            {
                rList = new List<IRecord>();
                bool adjTime = AdjustTimestamps;
                // The loop bound 'i <= Length - 30' guarantees that i + j never passes the end of
                // the string.
                for (int i = 0; i <= sResp.Length - 30; i += 30)
                {
                    byte[] buf = new byte[30];

                    for (int j = 0; j < 30; j++)
                        buf[j] = (byte)sResp[i + j];

                    try
                    {
                        Minute m = new Minute(buf, 0);
                        if (adjTime)
                            m.Timestamp = m.Timestamp.Subtract(new TimeSpan(1, 0, 0));
                        rList.Add(m);
                    }
                    catch (Exception ex)
                    {
                        if (Connection.TraceErrors)
                            System.Diagnostics.Trace.TraceError(
                                "Error creating historical data record: {0}\n- Line: {1}",
                                ex.Message, "NULL");
                    }
                }
            }

            return rList;
        }

        /// <summary>
        /// Returns an empty string instead of throwing when the parameters cannot form a URL.
        /// </summary>
        protected override string GetQueryString()
        {
            string query = string.Empty;
            try
            {
                query = ValidateParameters(this._server);
            }
            catch
            {
                query = string.Empty;
            }
            return query;
        }

        /// <summary>
        /// Subclasses resolve their own handler and pass it in; a value ending in ".ashx" skips
        /// re-resolution here, so their handler is kept while interval and formt are still
        /// appended. Example: _interval = 5 and _formT = true give
        /// "...&amp;interval=5&amp;formt=true".
        /// </summary>
        protected override string ValidateParameters(string server)
        {
            // If 'server' ends with '.ashx' assume it is the full url 
            // otherwise use it to construct the full url
            if (string.IsNullOrEmpty(server) || !server.EndsWith(".ashx"))
                server = ResolveServer(server, "historical", "queryminutes.ashx");

            string url = base.ValidateParameters(server);
            
            // Both appends check for an empty URL, so a rejected base URL stays empty instead of
            // becoming a bare argument string.
            if (_interval > 1 && !string.IsNullOrEmpty(url))
                url += "&interval=" + _interval;

            if (_formT && !string.IsNullOrEmpty(url))
                url += "&formt=true";

            return url;
        }

        /// <summary>
        /// Same flow as the end-of-day GetResponse, but it supports both Csv and Xml and uses the
        /// base helpers to switch and restore the thread culture. If SetThreadCultureInfo throws,
        /// it happens before the inner try, so RestoreThreadCultureInfo is not called and the error
        /// is wrapped below.
        /// </summary>
        public override List<IRecord> GetResponse()
        {
            List<IRecord> rList = null;
            try
            {
                string url = ValidateParameters(this._server);
                if (Connection.TraceInfo)
                    System.Diagnostics.Trace.TraceInformation(
                        "Executing historical data query...\n- Query: {0}", url);

                // Force en-US culture (formatting/decimal place)
                SetThreadCultureInfo("en-US", true);

                try
                {
                    // These virtual parser calls reach the overrides in NearbyMinuteRequest when
                    // the request is of that type; any format other than Csv or Xml yields null.
                    switch (this._downloadFormat)
                    {
                        case DownloadFormat.Csv:
                            rList = GetCsvResponse(url);
                            break;

                        case DownloadFormat.Xml:
                            rList = GetXmlResponse(url);
                            break;

                        default:
                            rList = null;
                            break;
                    }
                }
                finally
                {
                    // Running in finally restores the culture even when a parser throws a server
                    // error.
                    RestoreThreadCultureInfo();
                }
            }
            catch (HistoricalServerException hse)
            {
                throw hse;
            }
            catch (Exception ex)
            {
                throw new Exception("Error retrieving response from the server", ex);
            }

            return rList;
        }

        /// <summary>
        /// The chunked counterpart of GetCsvResponse: the same record-type switch on '*', the same
        /// one-hour shift before the inclusive range check, and results delivered through
        /// ProcessNewRecord. A server error line sets the error status and abandons the rest of the
        /// chunk. A null buffer ends the stream and sets Successful unless the status is already
        /// Canceled or Error.
        /// </summary>
        protected override void ProcessAsyncResponse(byte[] buf, int size)
        {
            if (buf != null)
            {
                bool adjTime = AdjustTimestamps;
                bool first = true;
                // size bounds the decode, so bytes in buf past size are ignored.
                string sResp = Encoding.ASCII.GetString(buf, 0, size);
                foreach (string line in sResp.Split('\n'))
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(line) && line.Trim().Length > 0)
                        {
                            if (first && line.Substring(0, Math.Min(10, line.Length)).ToLower().Contains("error"))
                            {
                                if (Connection.TraceErrors)
                                    System.Diagnostics.Trace.TraceError(
                                        "Error returned by server: {0}", line);

                                SetErrorStatus(line.Trim());
                                return;
                            }

                            first = false;
                            IMinute m;
                            if (_symbol.Contains("*"))
                            {
                                IntradayRecord ir = new IntradayRecord(line);
                                if (adjTime)
                                    ir.Timestamp = ir.Timestamp.AddHours(-1);
                                m = ir;
                            }
                            else
                            {
                                Minute mr = new Minute(line);
                                if (adjTime)
                                    mr.Timestamp = mr.Timestamp.AddHours(-1);
                                m = mr;
                            }

                            if (m.Timestamp >= this._start && m.Timestamp <= this._end)
                                ProcessNewRecord(m);
                            else
                            {
                                if (Connection.TraceWarnings)
                                    System.Diagnostics.Trace.TraceWarning(
                                        "Record outside request bounds: {0}", line);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        if (Connection.TraceErrors)
                            System.Diagnostics.Trace.TraceError(
                                "Error creating historical data record: {0}\n- Line: {1}",
                                ex.Message, string.IsNullOrEmpty(line) ? "NULL" : line);
                    }
                }
            }
            else
            {
                ProcessNewRecord(null);
                if (this.Status != RequestStatus.Canceled && this.Status != RequestStatus.Error)
                    SetStatus(RequestStatus.Successful);
            }
        }

        #endregion
    }

    /// <summary>
    /// Historical data request class for form T minute bars.
    /// </summary>
    public class FormTMinuteRequest : MinuteRequest
    {
        /// <summary>
        /// Resolves the Form T minute handler, then defers to MinuteRequest.ValidateParameters,
        /// which keeps a server ending in ".ashx" and still appends interval and formt from the
        /// inherited fields.
        /// </summary>
        protected override string ValidateParameters(string server)
        {
            server = ResolveServer(server, "historical", "queryformtminutes.ashx");
            string url = base.ValidateParameters(server);

            return url;
        }
    }

    /// <summary>
    /// Historical data request class for nearby minute bars.
    /// 
    /// This request will return the nearest minute-bar data to each timestamp
    /// passed with the request.  This is particularly useful when requesting
    /// minute-bar data for exchange-based timestamps.  Because many exchanges
    /// release/publish their data with timestamps that are slightly off the minute,
    /// querying minute-bar data for these timestamps with the regular Minute request
    /// type may result in no data returned.
    /// </summary>
    public class NearbyMinuteRequest : MinuteRequest
    {
        /// <summary>
        /// Overrides the minute CSV parser to always build IntradayRecord, whether or not the
        /// symbol contains '*'. The one-hour shift still happens before the inclusive _start.._end
        /// check, and a server error on the first non-blank line still throws
        /// HistoricalServerException.
        /// </summary>
        protected override List<IRecord> GetCsvResponse(string url)
        {
            string sResp = GetWebResponse(url);
            List<IRecord> rList = new List<IRecord>();
            bool adjTime = AdjustTimestamps;
            bool first = true;

            foreach (string line in sResp.Split('\n'))
            {
                try
                {
                    if (!string.IsNullOrEmpty(line) && line.Trim().Length > 0)
                    {
                        if (first && line.Substring(0, Math.Min(10, line.Length)).ToLower().Contains("error"))
                        {
                            if (Connection.TraceErrors)
                                System.Diagnostics.Trace.TraceError(
                                    "Error returned by server: {0}", line);

                            throw new HistoricalServerException(line.Trim());
                        }

                        first = false;
                        // The record type is fixed here, unlike MinuteRequest, which chooses
                        // between Minute and IntradayRecord from the symbol.
                        IntradayRecord r = new IntradayRecord(line);
                        if (adjTime)
                            r.Timestamp = r.Timestamp.Subtract(new TimeSpan(1, 0, 0));

                        if (r.Timestamp >= this._start && r.Timestamp <= this._end)
                            rList.Add(r);
                        else
                        {
                            if (Connection.TraceWarnings)
                                System.Diagnostics.Trace.TraceWarning(
                                    "Record outside request bounds: {0}", line);
                        }
                    }
                }
                catch (HistoricalServerException hse)
                {
                    throw hse;
                }
                catch (Exception ex)
                {
                    if (Connection.TraceErrors)
                        System.Diagnostics.Trace.TraceError(
                            "Error creating historical data record: {0}\n- Line: {1}",
                            ex.Message, string.IsNullOrEmpty(line) ? "NULL" : line);
                }
            }

            return rList;
        }

        /// <summary>
        /// Same document handling as the minute XML parser: a missing "data" element gives null,
        /// only "minute" children are read, and there is no range filter. Each element becomes an
        /// IntradayRecord.
        /// </summary>
        protected override List<IRecord> GetXmlResponse(string url)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(GetWebResponse(url));
            XmlNode rootNode = doc.SelectSingleNode("//data");
            List<IRecord> rList = null;
            if (rootNode != null)
            {
                rList = new List<IRecord>();
                bool adjTime = AdjustTimestamps;
                foreach (XmlNode child in rootNode.ChildNodes)
                {
                    string name = child.Name.ToLower();

                    switch (name)
                    {
                        case "minute":              // minute bar data element
                            try
                            {
                                IntradayRecord r = new IntradayRecord((XmlElement)child);
                                if (adjTime)
                                    r.Timestamp = r.Timestamp.Subtract(new TimeSpan(1, 0, 0));
                                rList.Add(r);
                            }
                            catch (Exception ex)
                            {
                                if (Connection.TraceErrors)
                                    System.Diagnostics.Trace.TraceError(
                                        "Error creating historical data record: {0}\n- Xml: {1}",
                                        ex.Message, child.OuterXml);
                            }
                            break;
                    }
                }
            }
            return rList;
        }

        /// <summary>
        /// Same 30-byte slicing as the minute binary parser, but each slice becomes an
        /// IntradayRecord. Fewer than 30 characters returns null, and a trailing partial record is
        /// dropped.
        /// </summary>
        protected override List<IRecord> GetBinResponse(string url)
        {
            string sResp = GetWebResponse(url);
            List<IRecord> rList = null;

            if (!string.IsNullOrEmpty(sResp) && sResp.Length >= 30)
            {
                rList = new List<IRecord>();
                bool adjTime = AdjustTimestamps;
                for (int i = 0; i <= sResp.Length - 30; i += 30)
                {
                    byte[] buf = new byte[30];

                    for (int j = 0; j < 30; j++)
                        buf[j] = (byte)sResp[i + j];

                    try
                    {
                        IntradayRecord ir = new IntradayRecord(buf, 0);
                        if (adjTime)
                            ir.Timestamp = ir.Timestamp.Subtract(new TimeSpan(1, 0, 0));
                        rList.Add(ir);
                    }
                    catch (Exception ex)
                    {
                        if (Connection.TraceErrors)
                            System.Diagnostics.Trace.TraceError(
                                "Error creating historical data record: {0}\n- Line: {1}",
                                ex.Message, "NULL");
                    }
                }
            }

            return rList;
        }

        /// <summary>
        /// Resolves the nearby-minute handler; MinuteRequest.ValidateParameters then keeps it as
        /// the server when it ends in ".ashx" and appends interval and formt.
        /// </summary>
        protected override string ValidateParameters(string server)
        {
            server = ResolveServer(server, "historical", "querynearbyminutes.ashx");
            string url = base.ValidateParameters(server);

            return url;
        }

        /// <summary>
        /// Chunked parsing with IntradayRecord for every line. The shift is applied before the
        /// range check, a server error sets error status and abandons the chunk, and a null buffer
        /// sends a null record and sets Successful unless the request was already canceled or
        /// failed.
        /// </summary>
        protected override void ProcessAsyncResponse(byte[] buf, int size)
        {
            if (buf != null)
            {
                bool adjTime = AdjustTimestamps;
                bool first = true;
                string sResp = Encoding.ASCII.GetString(buf, 0, size);
                foreach (string line in sResp.Split('\n'))
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(line) && line.Trim().Length > 0)
                        {
                            if (first && line.Substring(0, Math.Min(10, line.Length)).ToLower().Contains("error"))
                            {
                                if (Connection.TraceErrors)
                                    System.Diagnostics.Trace.TraceError(
                                        "Error returned by server: {0}", line);

                                SetErrorStatus(line.Trim());
                                return;
                            }

                            first = false;
                            IntradayRecord r = new IntradayRecord(line);
                            if (adjTime)
                                r.Timestamp = r.Timestamp.Subtract(new TimeSpan(1, 0, 0));

                            if (r.Timestamp >= this._start && r.Timestamp <= this._end)
                                ProcessNewRecord(r);
                            else
                            {
                                if (Connection.TraceWarnings)
                                    System.Diagnostics.Trace.TraceWarning(
                                        "Record outside request bounds: {0}", line);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        if (Connection.TraceErrors)
                            System.Diagnostics.Trace.TraceError(
                                "Error creating historical data record: {0}\n- Line: {1}",
                                ex.Message, string.IsNullOrEmpty(line) ? "NULL" : line);
                    }
                }
            }
            else
            {
                ProcessNewRecord(null);
                if (this.Status != RequestStatus.Canceled && this.Status != RequestStatus.Error)
                    SetStatus(RequestStatus.Successful);
            }
        }
    }

    /// <summary>
    /// Historical data request class for ticks.
    /// </summary>
    public class TickRequest : Request
    {
        #region public class methods

        /// <summary>
        /// Filtering session codes.
        /// </summary>
        public string SessionFilter
        {
            // Set to null or an empty string to send no session filter; any other value is partly
            // percent-encoded in ValidateParameters.
            get { return _sessionFilter; }
            set { _sessionFilter = value; }
        }

        #endregion

        #region protected members

        protected string _sessionFilter;

        #endregion

        #region private class methods

        /// <summary>
        /// Builds a TickEx when the symbol contains '*' and a plain Tick otherwise; both are held
        /// as Tick. Unlike the asynchronous tick path, this synchronous path keeps every parsed
        /// line without checking the _start.._end range. A server error on the first non-blank line
        /// throws; other bad lines are traced and skipped.
        /// </summary>
        private List<IRecord> GetCsvResponse(string url)
        {
            string sResp = GetWebResponse(url);
            List<IRecord> rList = new List<IRecord>();
            bool adjTime = AdjustTimestamps;
            bool first = true;

            foreach (string line in sResp.Split('\n'))
            {
                try
                {
                    if (!string.IsNullOrEmpty(line) && line.Trim().Length > 0)
                    {
                        if (first && line.Substring(0, Math.Min(10, line.Length)).ToLower().Contains("error"))
                        {
                            if (Connection.TraceErrors)
                                System.Diagnostics.Trace.TraceError(
                                    "Error returned by server: {0}", line);

                            throw new HistoricalServerException(line.Trim());
                        }

                        first = false;
                        // The conditional expression works because TickEx is assignable to Tick,
                        // so the timestamp shift below applies to both types.
                        Tick t = _symbol.Contains("*") ? new TickEx(line) : new Tick(line);
                        if (adjTime)
                            t.Timestamp = t.Timestamp.Subtract(new TimeSpan(1, 0, 0));
                        rList.Add(t);
                    }
                }
                catch (HistoricalServerException hse)
                {
                    throw hse;
                }
                catch (Exception ex)
                {
                    if (Connection.TraceErrors)
                        System.Diagnostics.Trace.TraceError(
                            "Error creating historical data record: {0}\n- Line: {1}",
                            ex.Message, string.IsNullOrEmpty(line) ? "NULL" : line);
                }
            }

            return rList;
        }

        /// <summary>
        /// Reads only children of the first "data" element whose name is "tick", in any letter
        /// case, choosing TickEx or Tick by the same '*' rule. There is no range filter. Returns
        /// null when no "data" element exists.
        /// </summary>
        private List<IRecord> GetXmlResponse(string url)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(GetWebResponse(url));
            XmlNode rootNode = doc.SelectSingleNode("//data");
            List<IRecord> rList = null;
            if (rootNode != null)
            {
                rList = new List<IRecord>();
                bool adjTime = AdjustTimestamps;
                foreach (XmlNode child in rootNode.ChildNodes)
                {
                    string name = child.Name.ToLower();

                    switch (name)
                    {
                        case "tick":
                            try
                            {
                                Tick t = _symbol.Contains("*") ? new TickEx((XmlElement)child) : new Tick((XmlElement)child);
                                if (adjTime)
                                    t.Timestamp = t.Timestamp.Subtract(new TimeSpan(1, 0, 0));
                                rList.Add(t);
                            }
                            catch (Exception ex)
                            {
                                if (Connection.TraceErrors)
                                    System.Diagnostics.Trace.TraceError(
                                        "Error creating historical data record: {0}\n- Xml: {1}",
                                        ex.Message, child.OuterXml);
                            }
                            break;
                    }
                }
            }
            return rList;
        }

        /// <summary>
        /// Slices the response into fixed 18-byte tick records, one byte per character. A
        /// 40-character response gives ticks at offsets 0 and 18, and the last 4 characters are
        /// dropped. Fewer than 18 characters returns null. Every slice becomes a plain Tick.
        /// </summary>
        private List<IRecord> GetBinResponse(string url)
        {
            string sResp = GetWebResponse(url);
            List<IRecord> rList = null;
            if (!string.IsNullOrEmpty(sResp) && sResp.Length >= 18)
            {
                rList = new List<IRecord>();
                bool adjTime = AdjustTimestamps;
                for (int i = 0; i <= sResp.Length - 18; i += 18)
                {
                    byte[] buf = new byte[18];

                    for (int j = 0; j < 18; j++)
                        buf[j] = (byte)sResp[i + j];

                    try
                    {
                        Tick t = new Tick(buf, 0);
                        if (adjTime)
                            t.Timestamp = t.Timestamp.Subtract(new TimeSpan(1, 0, 0));
                        rList.Add(t);
                    }
                    catch (Exception ex)
                    {
                        if (Connection.TraceErrors)
                            System.Diagnostics.Trace.TraceError(
                                "Error creating historical data record: {0}\n- Line: {1}",
                                ex.Message, "NULL");
                    }
                }
            }

            return rList;
        }
        #endregion

        /// <summary>
        /// Returns an empty string rather than propagating a parameter exception.
        /// </summary>
        protected override string GetQueryString()
        {
            string query = string.Empty;
            try
            {
                query = ValidateParameters(this._server);
            }
            catch
            {
                query = string.Empty;
            }
            return query;
        }

        /// <summary>
        /// Resolves the tick handler and appends the session filter only when both the filter and
        /// the base URL are non-empty.
        /// </summary>
        protected override string ValidateParameters(string server)
        {
            server = ResolveServer(server, "historical", "queryticks.ashx");
            string url = base.ValidateParameters(server);

            if (!string.IsNullOrEmpty(_sessionFilter) && !string.IsNullOrEmpty(url))
            {
                // Percent-encodes '+', '@' and '=' so they survive inside a query value. For
                // example, "A+B=C@D" is sent as "A%2bB%3dC%40D"; other characters pass unchanged.
                string sf = _sessionFilter.Replace("+", "%2b").Replace("@", "%40").Replace("=", "%3d");
                url += "&sessionfilter=" + sf;
            }

            return url;
        }

        /// <summary>
        /// Same flow as the end-of-day GetResponse, with the culture switched and restored inline,
        /// but it dispatches both Csv and Xml. A server error passes through unwrapped; any other
        /// failure is wrapped with the cause as InnerException.
        /// </summary>
        public override List<IRecord> GetResponse()
        {
            List<IRecord> rList = null;
            try
            {
                string url = ValidateParameters(this._server);
                if (Connection.TraceInfo)
                    System.Diagnostics.Trace.TraceInformation(
                        "Executing historical data query...\n- Query: {0}", url);

                // Force en-US culture
                System.Globalization.CultureInfo ci;
                // If setting the culture fails, control leaves before the inner try, so the
                // finally block below never reads an unassigned ci.
                try
                {
                    ci = System.Threading.Thread.CurrentThread.CurrentCulture;
                    System.Threading.Thread.CurrentThread.CurrentCulture =
                        new System.Globalization.CultureInfo("en-US");
                }
                catch (Exception ex)
                {
                    throw new Exception("Error setting culture info to 'en-US' in current thread", ex);
                }

                try
                {
                    switch (this._downloadFormat)
                    {
                        case DownloadFormat.Csv:
                            rList = GetCsvResponse(url);
                            break;

                        case DownloadFormat.Xml:
                            rList = GetXmlResponse(url);
                            break;

                        default:
                            rList = null;
                            break;
                    }
                }
                finally
                {
                    // Restore original culture
                    try
                    {
                        // Restored in finally so a parser exception cannot leave the thread in
                        // en-US; an exception raised here replaces any exception already in
                        // flight.
                        System.Threading.Thread.CurrentThread.CurrentCulture = ci;
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("Error restoring culture info to '" + ci.Name + "' in current thread", ex);
                    }
                }
            }
            catch (HistoricalServerException hse)
            {
                throw hse;
            }
            catch (Exception ex)
            {
                throw new Exception("Error retrieving response from the server", ex);
            }

            return rList;
        }

        /// <summary>
        /// Chunked tick parsing that, unlike the synchronous CSV path, drops ticks outside the
        /// inclusive _start.._end range after the optional one-hour shift. A server error line sets
        /// the error status and abandons the chunk. A null buffer sends a null record and sets
        /// Successful unless the status is already Canceled or Error.
        /// </summary>
        protected override void ProcessAsyncResponse(byte[] buf, int size)
        {
            if (buf != null)
            {
                bool adjTime = AdjustTimestamps;
                bool first = true;
                string sResp = Encoding.ASCII.GetString(buf, 0, size);
                foreach (string line in sResp.Split('\n'))
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(line) && line.Trim().Length > 0)
                        {
                            if (first && line.Substring(0, Math.Min(10, line.Length)).ToLower().Contains("error"))
                            {
                                if (Connection.TraceErrors)
                                    System.Diagnostics.Trace.TraceError(
                                        "Error returned by server: {0}", line);

                                SetErrorStatus(line.Trim());
                                return;
                            }

                            first = false;
                            // The same '*' rule as the synchronous parsers decides between TickEx
                            // and Tick for each line.
                            Tick t = _symbol.Contains("*") ? new TickEx(line) : new Tick(line);
                            if (adjTime)
                                t.Timestamp = t.Timestamp.Subtract(new TimeSpan(1, 0, 0));

                            if (t.Timestamp >= this._start && t.Timestamp <= this._end)
                                ProcessNewRecord(t);
                            else
                            {
                                if (Connection.TraceWarnings)
                                    System.Diagnostics.Trace.TraceWarning(
                                        "Record outside request bounds: {0}", line);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        if (Connection.TraceErrors)
                            System.Diagnostics.Trace.TraceError(
                                "Error creating historical data record: {0}\n- Line: {1}",
                                ex.Message, string.IsNullOrEmpty(line) ? "NULL" : line);
                    }
                }
            }
            else
            {
                ProcessNewRecord(null);
                if (this.Status != RequestStatus.Canceled && this.Status != RequestStatus.Error)
                    SetStatus(RequestStatus.Successful);
            }
        }
    }
}
