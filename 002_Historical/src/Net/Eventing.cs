/*
 * Two event-argument types carry data to handlers: one holds a status before and after a change,
 * the other wraps a received Parser.Stream. Only their internal constructors set the fields, and
 * both expose read-only properties.
 */
using System;

namespace velroria.Net
{
	public class StatusChangeEventArgs : EventArgs
	{
		protected Status	_previousStatus;
		protected Status	_newStatus;

		internal StatusChangeEventArgs(Status previousStatus, Status newStatus)
		{
			this._previousStatus = previousStatus;
			this._newStatus = newStatus;
		}

		public Status PreviousStatus
		{
			get { return this._previousStatus; }
		}

		public Status NewStatus
		{
			get { return this._newStatus; }
		}
	}
	
	internal class ReceiveEventArgs : EventArgs
	{
		protected Parser.Stream		_data;

		internal ReceiveEventArgs(Parser.Stream data)
		{
			this._data = data;
		}

		public Parser.Stream Data
		{
			get { return this._data; }
		}
	}
}
