using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace velroria.Historical.Client
{
    #region LatestMinutesRequest Class

    /// <summary>Represents a LatestMinutes request</summary>
    public class LatestMinutesRequest : Request
    {
        #region Protected Data Members

        /// <summary>
        /// Sent as the interval parameter only when above 1.
        /// </summary>
        protected short _interval;
        /// <summary>
        /// When set, adds formt=true to the query.
        /// </summary>
        protected bool _formT;

        #endregion

        #region Public Properties

        /// <summary>Interval</summary>
        /// <value></value>
        public short Interval
        {
            get { return _interval; }
            set { _interval = value; }
        }

        /// <summary>FormT</summary>
        /// <value></value>
        public bool FormT
        {
            get { return _formT; }
            set { _formT = value; }
        }

        #endregion

        #region Protected Functions

        /// <summary>
        /// Unlike the async path, this keeps every parsed minute with no _start/_end check. The
        /// one-hour shift is applied before the record is stored, e.g. 14:30 becomes 13:30.
        /// </summary>
        protected List<IRecord> GetCsvResponse(string url)
        {
            // create return collection
            List<IRecord> records = new List<IRecord>();

            // issue the HTTP request
            string message = GetWebResponse(url);

            // flag to check for error first time through loop
            bool first = true;

            // parse message into records
            foreach (string line in message.Split('\n'))
            {
                // Only the first non-blank line is tested for a server error, and only its first
                // 10 characters, in any letter case. A line such as "Error: bad symbol" is caught,
                // while a record with "error" further along is parsed as data. Math.Min keeps
                // Substring in range for lines shorter than 10 characters. Splitting on '\n'
                // leaves any '\r' on the line, and a whitespace-only line is skipped.
                try
                {
                    // don't parse any empty lines
                    if (!string.IsNullOrEmpty(line) && line.Trim().Length > 0)
                    {
                        // see if the first line contains an error
                        if (first && line.Substring(0, Math.Min(10, line.Length)).ToLower().Contains("error"))
                        {
                            if (Connection.TraceErrors)
                                System.Diagnostics.Trace.TraceError("Error returned by server: {0}", line);

                            // This is thrown inside the try, so the HistoricalServerException
                            // clause below rethrows it instead of letting the generic handler
                            // trace and drop it.
                            throw new HistoricalServerException(line.Trim());
                        }

                        // first flag
                        first = false;

                        // The first flag is cleared before this constructor runs, so a first line
                        // that fails to parse still ends the error check; no later line is ever
                        // tested for "error".
                        IntradayRecord intraday = new IntradayRecord(line);

                        // now adjust intraday timestamp if symbol is in spans
                        if (AdjustSymbolTimestamps(intraday.Symbol))
                            intraday.Timestamp = intraday.Timestamp.AddHours(-1);

                        // add the intraday timestamp
                        records.Add(intraday);

                    }
                }
                catch (HistoricalServerException)
                {
                    // re-throw
                    throw;
                }
                catch (Exception e)
                {
                    // A line that fails to parse is traced and dropped, and the loop continues
                    // with the next line.
                    if (Connection.TraceErrors)
                        System.Diagnostics.Trace.TraceError("Error creating historical data record: {0}\n- Line: {1}", 
                            e.Message, string.IsNullOrEmpty(line) ? "NULL" : line);
                }
            }

            // return the collection
            return records;
        }

        /// <summary>
        /// Returns null, not an empty list, when the document has no data element. An empty list
        /// means data was found but held no parsable "minute" children. Malformed XML makes LoadXml
        /// throw, and GetResponse wraps that. No server error line is checked in this format.
        /// </summary>
        protected List<IRecord> GetXmlResponse(string url)
        {
            // create xml document from message
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(GetWebResponse(url));

            // verify data element is first
            XmlNode data = doc.SelectSingleNode("//data");

            // "//data" matches the first data element at any depth, not only the root. Only
            // children named "minute", in any letter case, are read; all other children are
            // skipped without a trace.
            List<IRecord> records = null;
            if (data != null)
            {
                records = new List<IRecord>();

                foreach (XmlNode node in data.ChildNodes)
                {
                    switch (node.Name.ToLower())
                    {
                        case "minute":
                            try
                            {
                                // A minute element that fails to parse is traced along with its
                                // XML and skipped.
                                IntradayRecord intraday = new IntradayRecord((XmlElement)node);

                                // now adjust timestamps if symbol is in DST span
                                if (AdjustSymbolTimestamps(intraday.Symbol))
                                    intraday.Timestamp = intraday.Timestamp.AddHours(-1);

                                // add the intraday timestamp
                                records.Add(intraday);

                            }
                            catch (Exception e)
                            {
                                if (Connection.TraceErrors)
                                    System.Diagnostics.Trace.TraceError("Error creating historical data record: {0}\n- Xml: {1}",
                                        e.Message, node.OuterXml);
                            }
                            break;
                    }
                }
            }

            return records;
        }

        /// <summary>
        /// Any exception from validation is swallowed and yields an empty query string. GetResponse
        /// calls ValidateParameters directly, so there the same failure does throw.
        /// </summary>
        protected override string GetQueryString()
        {
            // add request parameters
            string parameters = string.Empty;
            try
            {
                parameters = ValidateParameters(_server);
            }
            catch
            {
                parameters = string.Empty;
            }

            return parameters;
        }

        /// <summary>
        /// _start is forced to DateTime.MinValue before base.ValidateParameters builds the query,
        /// so the request is always open-ended at the start; this assignment must stay ahead of the
        /// base call. _end is left as the caller set it.
        /// </summary>
        protected override string ValidateParameters(string server)
        {
            // make sure server is set if necessary
            server = ResolveServer(server, "historical", "querylatestminutes.ashx");

            // set start to MinValue to indicate open ended requests
            _start = DateTime.MinValue;

            // add request parameters
            string parameters = base.ValidateParameters(server);

            // change to plural version of 'symbol' query parameter
            parameters = parameters.Replace("&symbol=", "&symbols=");

            // add interval
            if (_interval > 1 && !string.IsNullOrEmpty(parameters)) 
                parameters += "&interval=" + _interval.ToString();

            // form t requests if necessary
            if (_formT && !string.IsNullOrEmpty(parameters))
                parameters += "&formt=true";

            // The "&symbol=" rename only matches a symbol parameter preceded by '&', and it runs
            // before interval and formt are appended. Interval is sent only when above 1, so 0, 1
            // or a negative value adds nothing. Neither option is appended when the base returned
            // an empty string.
            return parameters;
        }

        #endregion

        #region Public Functions

        /// <summary>Executes a synchronous query and returns the list of responses</summary>
        public override List<IRecord> GetResponse()
        {
            // create return collection
            List<IRecord> records = null;

            // HistoricalServerException passes through unchanged, so callers can tell a
            // server-reported error from other failures. Every other exception, including one from
            // validation, is wrapped with a generic message.
            try
            {
                // add request parameters
                string parameters = ValidateParameters(_server);

                if (Connection.TraceInfo)
                    System.Diagnostics.Trace.TraceInformation("Executing historical data query...\n- Query: {0}", parameters);

                // set thread culture info so numeric conversion works correctly in different languages (mostly European localizations)
                // in .NET 4, look at CultureInfo.DefaultThreadCurrentCulture

                // now set culture
                System.Globalization.CultureInfo culture;
                // The thread culture is switched to en-US for the whole download and parse, so
                // record constructors read numbers the same way on any machine. The saved culture
                // is put back in the finally block even when parsing throws.
                try
                {
                    culture = System.Threading.Thread.CurrentThread.CurrentCulture;
                    System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
                }
                catch (Exception e)
                {
                    throw new Exception("Error setting culture info to 'en-US' in current thread", e);
                }

                // get response based on type
                try
                {
                    // Formats other than Csv and Xml return null without contacting the server.
                    switch (_downloadFormat)
                    {
                        case DownloadFormat.Csv:
                            records = GetCsvResponse(parameters);
                            break;
                        case DownloadFormat.Xml:
                            records = GetXmlResponse(parameters);
                            break;
                        default:
                            records = null;
                            break;
                    }
                }
                finally
                {
                    // restore culture
                    try
                    {
                        // If restoring the culture throws, that new exception replaces any
                        // exception already leaving the try block.
                        System.Threading.Thread.CurrentThread.CurrentCulture = culture;
                    }
                    catch (Exception e)
                    {
                        throw new Exception("Error restoring culture info to '" + culture.Name + "' in current thread", e);
                    }
                }
            }
            catch (HistoricalServerException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new Exception("Error retrieving response from the server", e);
            }

            // return the collection
            return records;
        }

        /// <summary>
        /// This is called once per received buffer and once more with a null buffer at the end of
        /// the stream. Only the first size bytes are decoded as ASCII, so any byte above 127
        /// becomes '?'. The first flag restarts for every buffer, so the error check applies to the
        /// first non-blank line of each buffer.
        /// </summary>
        protected override void ProcessAsyncResponse(byte[] buf, int size)
        {
            // A null buffer marks the end of the stream. ProcessNewRecord(null) is passed as the
            // final record, and Successful is set only when the request did not already end in
            // Error or Canceled.
            if (buf != null)
            {
                // flag for false error when parsing each record, since no records are on first line, it's less confusing to throw error
                bool first = true;

                // convert buffer to string
                string message = System.Text.Encoding.ASCII.GetString(buf, 0, size);

                // parse message into records
                foreach (string line in message.Split('\n'))
                {
                    try
                    {
                        // don't parse any empty lines
                        if (!string.IsNullOrEmpty(line) && line.Trim().Length > 0)
                        {
                            // see if the first line contains an error
                            if (first && line.Substring(0, Math.Min(10, line.Length)).ToLower().Contains("error"))
                            {
                                // After an error line the rest of this buffer is ignored. The
                                // status is then Error, so the closing null call will not mark the
                                // request Successful.
                                if (Connection.TraceErrors)
                                    System.Diagnostics.Trace.TraceError("Error returned by server: {0}", line);

                                // indicate error
                                SetErrorStatus(line.Trim());

                                // all done
                                return;
                            }

                            // first check
                            first = false;

                            IntradayRecord intraday = new IntradayRecord(line);

                            // now adjust intraday timestamp if symbol is in spans
                            if (AdjustSymbolTimestamps(intraday.Symbol))
                                intraday.Timestamp = intraday.Timestamp.AddHours(-1);

                            // Both bounds are inclusive and are compared against the shifted
                            // timestamp. Because ValidateParameters set _start to
                            // DateTime.MinValue, only _end can reject a minute here.
                            if (intraday.Timestamp >= _start && intraday.Timestamp <= _end)
                                ProcessNewRecord(intraday);
                            else if (Connection.TraceWarnings)
                                System.Diagnostics.Trace.TraceWarning("Record outside request bounds: {0}", line);
                        }
                    }
                    catch (Exception e)
                    {
                        // A line that fails to parse is traced and skipped without changing the
                        // request status.
                        if (Connection.TraceErrors)
                            System.Diagnostics.Trace.TraceError("Error creating historical data record: {0}\n- Line: {1}",
                                e.Message, string.IsNullOrEmpty(line) ? "NULL" : line);
                    }
                }
            }
            else
            {
                // process final record
                ProcessNewRecord(null);

                // update status if no error
                if (Status != RequestStatus.Error && Status != RequestStatus.Canceled)
                    SetStatus(RequestStatus.Successful);
            }
        }

        #endregion
    }

    #endregion

    #region DateRangeRequest Class

    /// <summary>Represents an abstract base class for an intraday date range request</summary>
    public abstract class DateRangeRequest : Request
    {
        #region Construction/Destruction

        /// <summary>Constructor</summary>
        public DateRangeRequest()
        {
        }

        #endregion

        #region Protected Functions

        /// <summary>
        /// This follows the same line rules as the minute parser: blank lines are skipped, and only
        /// the first 10 characters of the first non-blank line are tested for "error". A range is
        /// kept only when it lies wholly inside _start.._end, with both ends inclusive.
        /// </summary>
        protected List<IRecord> GetCsvResponse(string url)
        {
            // create return collection
            List<IRecord> records = new List<IRecord>();

            // issue the HTTP request
            string message = GetWebResponse(url);

            // flag to check for error first time through loop
            bool first = true;

            // parse message into records
            foreach (string line in message.Split('\n'))
            {
                try
                {
                    // don't parse any empty lines
                    if (!string.IsNullOrEmpty(line) && line.Trim().Length > 0)
                    {
                        // see if the first line contains an error
                        if (first && line.Substring(0, Math.Min(10, line.Length)).ToLower().Contains("error"))
                        {
                            if (Connection.TraceErrors)
                                System.Diagnostics.Trace.TraceError("Error returned by server: {0}", line);

                            throw new HistoricalServerException(line.Trim());
                        }

                        // first flag
                        first = false;

                        // The first flag was cleared just above, so a first line that fails here
                        // still ends the error check.
                        DateRange range = new DateRange(line);

                        if (range.Start >= _start && range.End <= _end)
                            records.Add(range);
                        else if (Connection.TraceWarnings)
                            System.Diagnostics.Trace.TraceWarning("Record outside request bounds: {0}", line);
                    }
                }
                catch (HistoricalServerException)
                {
                    // re-throw
                    throw;
                }
                catch (Exception e)
                {
                    if (Connection.TraceErrors)
                        System.Diagnostics.Trace.TraceError("Error creating historical data record: {0}\n- Line: {1}",
                            e.Message, string.IsNullOrEmpty(line) ? "NULL" : line);
                }
            }

            // return the collection
            return records;
        }

        /// <summary>
        /// Returns null when there is no data element. Only "daterange" children, in any letter
        /// case, are read, and they are kept with no bounds check.
        /// </summary>
        private List<IRecord> GetXmlResponse(string url)
        {
            // create xml document from message
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(GetWebResponse(url));

            // verify data element is first
            XmlNode data = doc.SelectSingleNode("//data");

            List<IRecord> records = null;
            if (data != null)
            {
                records = new List<IRecord>();
                foreach (XmlNode node in data.ChildNodes)
                {
                    switch (node.Name.ToLower())
                    {
                        case "daterange":
                            try
                            {
                                DateRange dateRange = new DateRange((XmlElement)node);

                                // add the date range
                                records.Add(dateRange);
                            }
                            catch (Exception e)
                            {
                                if (Connection.TraceErrors)
                                    System.Diagnostics.Trace.TraceError("Error creating historical data record: {0}\n- Xml: {1}",
                                        e.Message, node.OuterXml);
                            }
                            break;
                    }
                }
            }

            return records;
        }

        private List<IRecord> GetBinResponse(string url)
        {
            return null;
        }

        protected override string GetQueryString()
        {
            // add request parameters
            string parameters = string.Empty;
            try
            {
                parameters = ValidateParameters(_server);
            }
            catch
            {
                parameters = string.Empty;
            }

            return parameters;
        }

        /// <summary>
        /// Both _start and _end are forced to their extreme values before the base builds the
        /// query, so the request is open-ended on both sides. As a result, the range checks in
        /// GetCsvResponse and ProcessAsyncResponse accept any range that parses.
        /// MinuteDateRangeRequest and EODDateRangeRequest resolve the server with their own page
        /// first and pass that result in here.
        /// </summary>
        protected override string ValidateParameters(string server)
        {
            // make sure server is set if necessary
            server = ResolveServer(server, "historical", "querydaterange.ashx");

            // set start and end to open ended values
            _start = DateTime.MinValue;
            _end = DateTime.MaxValue;

            // add request parameters
            string parameters = base.ValidateParameters(server);

            // change to plural version of 'symbol' query parameter
            parameters = parameters.Replace("&symbol=", "&symbols=");

            return parameters;
        }

        #endregion

        #region Public Functions

        /// <summary>Executes a synchronous query and returns the list of responses</summary>
        public override List<IRecord> GetResponse()
        {
            // create return collection
            List<IRecord> records = null;

            try
            {
                // add request parameters
                string parameters = ValidateParameters(_server);

                if (Connection.TraceInfo)
                    System.Diagnostics.Trace.TraceInformation("Executing historical data query...\n- Query: {0}", parameters);

                // set thread culture info so numeric conversion works correctly in different languages (mostly European localizations)
                // in .NET 4, look at CultureInfo.DefaultThreadCurrentCulture

                // now set culture
                System.Globalization.CultureInfo culture;
                try
                {
                    culture = System.Threading.Thread.CurrentThread.CurrentCulture;
                    System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
                }
                catch (Exception e)
                {
                    throw new Exception("Error setting culture info to 'en-US' in current thread", e);
                }

                // get response based on type
                try
                {
                    switch (_downloadFormat)
                    {
                        case DownloadFormat.Csv:
                            records = GetCsvResponse(parameters);
                            break;
                        case DownloadFormat.Xml:
                            records = GetXmlResponse(parameters);
                            break;
                        default:
                            records = null;
                            break;
                    }
                }
                finally
                {
                    // restore culture
                    try
                    {
                        System.Threading.Thread.CurrentThread.CurrentCulture = culture;
                    }
                    catch (Exception e)
                    {
                        throw new Exception("Error restoring culture info to '" + culture.Name + "' in current thread", e);
                    }
                }
            }
            catch (HistoricalServerException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new Exception("Error retrieving response from the server", e);
            }

            // return the collection
            return records;
        }

        /// <summary>
        /// Buffers arrive one at a time and end with a null buffer. The error check restarts with
        /// each buffer, and an error line stops the rest of that buffer.
        /// </summary>
        protected override void ProcessAsyncResponse(byte[] buf, int size) 
        {
            if (buf != null)
            {
                // flag for false error when parsing each record, since no records are on first line, it's less confusing to throw error
                bool first = true;

                // convert buffer to string
                string message = System.Text.Encoding.ASCII.GetString(buf, 0, size);

                // parse message into records
                foreach (string line in message.Split('\n'))
                {
                    try
                    {
                        // don't parse any empty lines
                        if (!string.IsNullOrEmpty(line) && line.Trim().Length > 0)
                        {
                            // see if the first line contains an error
                            if (first && line.Substring(0, Math.Min(10, line.Length)).ToLower().Contains("error"))
                            {
                                if (Connection.TraceErrors)
                                    System.Diagnostics.Trace.TraceError("Error returned by server: {0}", line);

                                // indicate error
                                SetErrorStatus(line.Trim());

                                // all done
                                return;
                            }

                            // first check
                            first = false;

                            DateRange range = new DateRange(line);

                            // Both ends are inclusive. With the open-ended bounds set in
                            // ValidateParameters, every range that parses passes this check.
                            if (range.Start >= _start && range.End <= _end)
                                ProcessNewRecord(range);
                            else if (Connection.TraceWarnings)
                                System.Diagnostics.Trace.TraceWarning("Record outside request bounds: {0}", line);
                        }
                    }
                    catch (Exception e)
                    {
                        // A line that fails to parse is traced and skipped.
                        if (Connection.TraceErrors)
                            System.Diagnostics.Trace.TraceError("Error creating historical data record: {0}\n- Line: {1}",
                                e.Message, string.IsNullOrEmpty(line) ? "NULL" : line);
                    }
                }
            }
            else
            {
                // process final record
                ProcessNewRecord(null);

                // update status if no error
                if (Status != RequestStatus.Canceled && Status != RequestStatus.Error)
                    SetStatus(RequestStatus.Successful);
            }
        }
        #endregion
    }

    #endregion

    #region MinuteDateRangeRequest Class

    /// <summary>Represents a minute date range request</summary>
    public class MinuteDateRangeRequest : DateRangeRequest
    {
        /// <summary>
        /// Resolves the server with the minute date-range page before the base class runs. The base
        /// then also sets open-ended bounds and renames the symbol parameter.
        /// </summary>
        protected override string ValidateParameters(string server)
        {
            // make sure server is set if necessary
            server = ResolveServer(server, "historical", "queryminutedaterange.ashx");

            // get base class parameters
            string parameters = base.ValidateParameters(server);

            return parameters;
        }
    }

    #endregion

    #region EODDateRangeRequest Class

    /// <summary>Represents a end-of-day date range request</summary>
    public class EODDateRangeRequest : DateRangeRequest
    {
        #region Protected Functions

        /// <summary>
        /// Resolves the server with the end-of-day date-range page before the base class runs. The
        /// base then also sets open-ended bounds and renames the symbol parameter.
        /// </summary>
        protected override string ValidateParameters(string server)
        {
            // make sure server is set if necessary
            server = ResolveServer(server, "historical", "queryeoddaterange.ashx");

            // get base class parameters
            string parameters = base.ValidateParameters(server);

            return parameters;
        }

        #endregion
    }

    #endregion

    #region EventRequest Class

    /// <summary>Represents an event request</summary>
    public class EventRequest : Request
    {
        #region Private Data Members

        /// <summary>
        /// Each flag, when set, names its event type in the query.
        /// </summary>
        private bool _splits;
        private bool _dividends;
        private bool _earnings;

        #endregion

        #region Public Properties

        /// <summary>Splits</summary>
        /// <value></value>
        public bool Splits
        {
            get { return _splits; }
            set { _splits = value; }
        }

        /// <summary>Dividends</summary>
        /// <value></value>
        public bool Dividends
        {
            get { return _dividends; }
            set { _dividends = value; }
        }

        /// <summary>Earnings</summary>
        /// <value></value>
        public bool Earnings
        {
            get { return _earnings; }
            set { _earnings = value; }
        }

        #endregion

        #region Private Functions

        /// <summary>
        /// This follows the same line rules as the minute parser. A server error line on the first
        /// non-blank line throws, while a bad record line is traced and dropped.
        /// </summary>
        protected List<IRecord> GetCsvResponse(string url)
        {
            // create return collection
            List<IRecord> records = new List<IRecord>();

            // issue the HTTP request
            string message = GetWebResponse(url);

            // flag to check for error first time through loop
            bool first = true;

            // parse message into records
            foreach (string line in message.Split('\n'))
            {
                try
                {
                    // don't parse any empty lines
                    if (!string.IsNullOrEmpty(line) && line.Trim().Length > 0)
                    {
                        // see if the first line contains an error
                        if (first && line.Substring(0, Math.Min(10, line.Length)).ToLower().Contains("error"))
                        {
                            if (Connection.TraceErrors)
                                System.Diagnostics.Trace.TraceError("Error returned by server: {0}", line);

                            throw new HistoricalServerException(line.Trim());
                        }

                        // first flag
                        first = false;

                        Event evt = new Event(line);

                        // An event is kept when its Date lies within _start.._end, with both ends
                        // inclusive; an event dated exactly on _end is kept.
                        if (evt.Date >= _start && evt.Date <= _end)
                            records.Add(evt);
                        else if (Connection.TraceWarnings)
                            System.Diagnostics.Trace.TraceWarning("Record outside request bounds: {0}", line);
                    }
                }
                catch (HistoricalServerException)
                {
                    // re-throw
                    throw;
                }
                catch (Exception e)
                {
                    if (Connection.TraceErrors)
                        System.Diagnostics.Trace.TraceError("Error creating historical data record: {0}\n- Line: {1}",
                            e.Message, string.IsNullOrEmpty(line) ? "NULL" : line);
                }
            }

            // return the collection
            return records;
        }

        /// <summary>
        /// Returns null when there is no data element. Only "event" children, in any letter case,
        /// are read, and they are kept without the date check used in the CSV path.
        /// </summary>
        private List<IRecord> GetXmlResponse(string url)
        {
            // create xml document from message
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(GetWebResponse(url));

            // verify data element is first
            XmlNode data = doc.SelectSingleNode("//data");

            List<IRecord> records = null;
            if (data != null)
            {
                records = new List<IRecord>();

                foreach (XmlNode node in data.ChildNodes)
                {
                    switch (node.Name.ToLower())
                    {
                        case "event":
                            try
                            {
                                Event evt = new Event((XmlElement)node);

                                // add the event
                                records.Add(evt);
                            }
                            catch (Exception e)
                            {
                                if (Connection.TraceErrors)
                                    System.Diagnostics.Trace.TraceError("Error creating historical data record: {0}\n- Xml: {1}",
                                        e.Message, node.OuterXml);
                            }
                            break;
                    }
                }
            }

            return records;
        }

        private List<IRecord> GetBinResponse(string url)
        {
            return null;
        }

        protected override string GetQueryString()
        {
            // add request parameters
            string parameters = string.Empty;
            try
            {
                parameters = ValidateParameters(_server);
            }
            catch
            {
                parameters = string.Empty;
            }

            return parameters;
        }

        /// <summary>
        /// Each event flag adds its parameter only when it is true and the base returned a
        /// non-empty query; with all three false, no event type is named. The symbol rename runs
        /// after the flags are appended and covers the whole string. _start and _end are not reset
        /// here, so the caller's dates bound the results.
        /// </summary>
        protected override string ValidateParameters(string server)
        {
            // make sure server is set if necessary
            server = ResolveServer(server, "historical", "queryevents.ashx");

            // add request parameters
            string parameters = base.ValidateParameters(server);

            // add event types
            if (_splits && !string.IsNullOrEmpty(parameters))
                parameters += "&splits=true";

            if (_dividends && !string.IsNullOrEmpty(parameters))
                parameters += "&dividends=true";

            if (_earnings && !string.IsNullOrEmpty(parameters))
                parameters += "&earnings=true";

            // change to plural version of 'symbol' query parameter
            parameters = parameters.Replace("&symbol=", "&symbols=");

            return parameters;
        }

        #endregion

        #region Public Functions

        /// <summary>Executes a synchronous query and returns the list of responses</summary>
        public override List<IRecord> GetResponse()
        {
            // create return collection
            List<IRecord> records = null;

            try
            {
                // add request parameters
                string parameters = ValidateParameters(_server);

                if (Connection.TraceInfo)
                    System.Diagnostics.Trace.TraceInformation("Executing historical data query...\n- Query: {0}", parameters);

                // set thread culture info so numeric conversion works correctly in different languages (mostly European localizations)
                // in .NET 4, look at CultureInfo.DefaultThreadCurrentCulture

                // now set culture
                System.Globalization.CultureInfo culture;
                try
                {
                    culture = System.Threading.Thread.CurrentThread.CurrentCulture;
                    System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
                }
                catch (Exception e)
                {
                    throw new Exception("Error setting culture info to 'en-US' in current thread", e);
                }

                // get response based on type
                try
                {
                    switch (_downloadFormat)
                    {
                        case DownloadFormat.Csv:
                            records = GetCsvResponse(parameters);
                            break;
                        case DownloadFormat.Xml:
                            records = GetXmlResponse(parameters);
                            break;
                        default:
                            records = null;
                            break;
                    }
                }
                finally
                {
                    // restore culture
                    try
                    {
                        System.Threading.Thread.CurrentThread.CurrentCulture = culture;
                    }
                    catch (Exception e)
                    {
                        throw new Exception("Error restoring culture info to '" + culture.Name + "' in current thread", e);
                    }
                }
            }
            catch (HistoricalServerException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new Exception("Error retrieving response from the server", e);
            }

            // return the collection
            return records;
        }

        /// <summary>
        /// Buffers are parsed one at a time, and each buffer gets its own first-line error check.
        /// The final null buffer closes the stream, and Successful is set unless the request was
        /// canceled or already failed.
        /// </summary>
        protected override void ProcessAsyncResponse(byte[] buf, int size)
        {
            if (buf != null)
            {
                // flag for false error when parsing each record, since no records are on first line, it's less confusing to throw error
                bool first = true;

                // convert buffer to string
                string message = System.Text.Encoding.ASCII.GetString(buf, 0, size);

                // parse message into records
                foreach (string line in message.Split('\n'))
                {
                    try
                    {
                        // don't parse any empty lines
                        if (!string.IsNullOrEmpty(line) && line.Trim().Length > 0)
                        {
                            // see if the first line contains an error
                            if (first && line.Substring(0, Math.Min(10, line.Length)).ToLower().Contains("error"))
                            {
                                if (Connection.TraceErrors)
                                    System.Diagnostics.Trace.TraceError("Error returned by server: {0}", line);

                                // indicate error
                                SetErrorStatus(line.Trim());

                                // all done
                                return;
                            }

                            // first check
                            first = false;

                            Event evt = new Event(line);

                            // The inclusive date check here matches the CSV path. Records outside
                            // it are only traced as warnings.
                            if (evt.Date >= _start && evt.Date <= _end)
                                ProcessNewRecord(evt);
                            else if (Connection.TraceWarnings)
                                System.Diagnostics.Trace.TraceWarning("Record outside request bounds: {0}", line);
                        }
                    }
                    catch (Exception e)
                    {
                        if (Connection.TraceErrors)
                            System.Diagnostics.Trace.TraceError("Error creating historical data record: {0}\n- Line: {1}",
                                e.Message, string.IsNullOrEmpty(line) ? "NULL" : line);
                    }
                }
            }
            else
            {
                // process final record
                ProcessNewRecord(null);

                // update status if no error
                if (Status != RequestStatus.Canceled && Status != RequestStatus.Error)
                    SetStatus(RequestStatus.Successful);
            }
        }
        #endregion
    }

    #endregion
}
