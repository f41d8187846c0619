using System;
using System.Collections.Generic;
using System.Net;

namespace velroria.Historical
{
    namespace Client
    {
        #region class HistoricalServerException

        /// <summary>
        /// Server exception.
        /// </summary>
        public class HistoricalServerException : Exception
        {
            public HistoricalServerException(String message) : base(message) { return; }
        }        
        #endregion

        #region class StatusChangeEventArgs

        /// <summary>
        /// Status change event argument.
        /// </summary>
        public class StatusChangeEventArgs : EventArgs
        {
            /// <summary>
            /// Both states stay Idle until the constructor sets them. Cancel starts false and is
            /// the only member a handler can change.
            /// </summary>
            protected RequestStatus _previousState = RequestStatus.Idle;
            protected RequestStatus _currentState = RequestStatus.Idle;
            protected bool _cancel = false;

            public StatusChangeEventArgs(RequestStatus previous, RequestStatus current)
            {
                _previousState = previous;
                _currentState = current;
                return;
            }

            public RequestStatus PreviousState
            {
                get { return _previousState; }
            }
            public RequestStatus CurrentState
            {
                get { return _currentState; }
            }
            public bool Cancel
            {
                get { return this._cancel; }
                set { this._cancel = value; }
            }

        }// eof class StatusChangeEventArgs
        #endregion


        #region class NewRecordEventArgs

        public class NewRecordEventArgs : EventArgs
        {
            protected bool _cancel = false;
            protected List<IRecord> _records = null;

            /// <summary>
            /// Stores the caller's list reference, not a copy. A handler that edits Records changes
            /// the list the caller holds.
            /// </summary>
            public NewRecordEventArgs(List<IRecord> records)
            {
                _records = records;
            }

            /// <summary>
            /// Pending new records to be parsed in NewRecordEventHandler.
            /// </summary>
            public List<IRecord> Records
            {
                get { return this._records; }
            }

            /// <summary>
            /// Determines if new record(s) will be parsed in NewRecordEventHandler. Setting it to false
            /// will ignore the new record(s) and save time parsing records that user may not want in the
            /// first place.
            /// </summary>
            public bool Cancel
            {
                get { return this._cancel; }
                set { this._cancel = value; }
            }
        }
        #endregion

        #region class HttpState

        /// <summary>
        /// Helper data class to keep request state during async callbacks.
        /// </summary>
        class HttpState
        {
            #region Public Data Members
            /// <summary>
            /// Public mutable fields let the async callbacks for one request share its request,
            /// response, stream and read buffer through a single object.
            /// </summary>
            public HttpWebRequest       Request = null;
            public System.IO.Stream     Stream = null;
            public HttpWebResponse      Response = null;
            public byte[]               Buffer = null;         // Async read buffer
            public bool                 Cancel = false;
            public byte                 LastByte;              // Stored last char to check <1>requested<3>.
            public ushort               LastByteRetries = 3;   // Number of retries to get <3>. Zero is no retries.
            public NewRecordEventArgs   EventArgs;
            #endregion

            /// <summary>
            /// Only the request is set here. Response, stream and buffer stay null until assigned.
            /// </summary>
            public HttpState(HttpWebRequest request)
            {
                Request = request;
            }

        }// eot class HttpState
        #endregion

    }// eon namespace Client
}// eon namespace Historical
