/*
 * Parses a refresh record whose buffer holds a '%' byte followed by an XML QUOTE element, filling
 * the inherited quote fields plus a flags byte and a dictionary of sessions keyed by lowercase id.
 * Deserialize checks the prefix, skips the record byte, decodes the rest as ASCII XML and reads
 * root attributes. Prices go through the basecode, so the basecode is read before bid and ask. The
 * child session with id "combined" supplies day, session and timestamp, and any parse exception
 * turns the result into false.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Xml;

namespace velroria.Parser
{
    /// <summary>
    /// Message class for Refresh messages
    /// Refresh messages are in XML format where the entire message is ASCII characters, but Message 37 is prepended.
    /// </summary>
    public class MessageRefresh2 : MessageRefresh
    {
        /// <summary>
        /// Flags field
        /// </summary>
        protected byte _flags;
        /// <summary>
        /// Dictionary of Sessions
        /// </summary>
        protected Dictionary<string, MessageSession> _sessions;

        /// <summary>
        /// Flags field
        /// </summary>
        public byte Flags { get { return _flags; } }
        /// <summary>
        /// Dictionary of Sessions
        /// </summary>
        public Dictionary<string, MessageSession> Sessions { get { return _sessions; } }

        public override bool Deserialize(Stream stream)
        {
            _stream = stream;
            bool valid = (stream != null
                && '%' == stream.Buffer[0]
                && '<' == stream.Buffer[1]
                && 'Q' == stream.Buffer[2]
                && 'U' == stream.Buffer[3]
                && 'O' == stream.Buffer[4]
                && 'T' == stream.Buffer[5]
                && 'E' == stream.Buffer[6]);
            if (valid)
            {
                byte record;
                // Rewinds to the buffer start so the single Extract below always consumes the '%'
                // byte and leaves Current on the '<' that opens the XML.
                stream.Current = 0;
                stream.Extract(out record);
                try
                {
                    string xml = Encoding.ASCII.GetString(stream.Buffer, stream.Current, stream.RemSize);
                    XmlDocument document = new XmlDocument();
                    document.LoadXml(xml);
                    XmlElement root = document.DocumentElement;
                    String value = "";

                    _record = '%'; // Message 37

                    // Mode of the server {X, R or D}
                    value = root.GetAttribute("mode");
                    // XmlElement.GetAttribute returns an empty string for a missing attribute, so
                    // absent attributes fall back to '\0' or 0 here and below.
                    _subrecord = (value.Length > 0) ? value[0] : '\0';

                    // Root symbol e.g., ES, @ES
                    _symbol = root.GetAttribute("symbol");

                    // Get the basecode
                    value = root.GetAttribute("basecode");
                    _basecode = CheckBasecode((value.Length > 0) ? value[0] : '\0');

                    // Get the exchange
                    value = root.GetAttribute("exchange");
                    _exchange = Quote.ExchangeToDDFCode(value);

                    // Get the flags
                    value = root.GetAttribute("flags");
                    // Accepts either "flags" or "flag"; only the first character is kept, as its
                    // byte code, so flags="A" stores 65.
                    if (string.IsNullOrEmpty(value))
                    {
                        value = root.GetAttribute("flag");
                    }
                    _flags = (!string.IsNullOrEmpty(value)) ? (byte)value[0] : (byte)0;

                    // Get the bid and bidsize
                    value = root.GetAttribute("bid");
                    // Prices arrive as unsigned integers and are scaled by the basecode read
                    // above; a negative or non-numeric value makes uint.Parse throw, which the
                    // catch turns into an invalid message.
                    _bid = (value.Length > 0) ? Stream.ConvertToFloat(uint.Parse(value), _basecode) : 0;
                    value = root.GetAttribute("bidsize");
                    _bidSize = (value.Length > 0) ? uint.Parse(value) : 0;

                    // Get the ask, asksize
                    value = root.GetAttribute("ask");
                    _ask = (value.Length > 0) ? Stream.ConvertToFloat(uint.Parse(value), _basecode) : 0;
                    value = root.GetAttribute("asksize");
                    _askSize = (value.Length > 0) ? uint.Parse(value) : 0;

                    // Sessions
                    if (root.HasChildNodes)
                    {
                        // The dictionary is only replaced when the root has children; otherwise
                        // the sessions from an earlier Deserialize call on this instance stay in
                        // place.
                        _sessions = new Dictionary<string, MessageSession>();
                        foreach (XmlNode node in root.ChildNodes)
                        {
                            if (node is XmlElement)
                            {
                                // The lowercase comparison alone already matches any casing of
                                // SESSION.
                                if (node.Name == "SESSION" || node.Name.ToLower() == "session")
                                {
                                    XmlElement element = (XmlElement)node;
                                    string id = element.GetAttribute("id").ToLower();
                                    MessageSession session = new MessageSession();
                                    if (session.Initialize(_basecode, element))
                                    {
                                        // A repeated session id keeps the last element parsed.
                                        if (_sessions.ContainsKey(id))
                                        {
                                            _sessions[id] = session;
                                        }
                                        else
                                        {
                                            _sessions.Add(id, session);
                                        }
                                        // Only the "combined" session updates the message-level
                                        // day, session and timestamp; other ids are just stored.
                                        if (id == "combined")
                                        {
                                            _day = session.Day;
                                            _session = session.Session;
                                            _timestamp = session.Timestamp;
                                        }
                                    }
                                }
                            }
                        }
                    }                    
                }
                catch (Exception e)
                {
                    if (Connection.TraceErrors) System.Diagnostics.Trace.TraceError("Error parsing XML contents of MessageRefresh: {0}", e.Message);
                    // Fields assigned before the failure keep their new values even though the
                    // message is reported invalid.
                    valid = false;
                }
            }
            return(valid);
        }
    }
}
