namespace velroria.Parser
{
	/// <summary>
	/// Base class of the end of day records (record 3); the prices follow the header directly.
	/// </summary>
	public class MessageEOD : Message
	{
		/// <summary>
		/// Reads only the common header. Subclasses continue from where the header leaves the
		/// stream and chain their reads with &amp;&amp;, so a failed header stops before any price
		/// is read.
		/// </summary>
		public override bool Deserialize(Stream stream)
		{
			return base.Deserialize(stream);
		}
	}
}
