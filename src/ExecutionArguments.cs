/*
 * Holds the source and receiving CRM connections together with delegates for progress text,
 * progress value, log output and error output, so they travel as one object.
 */
namespace CrmToOnlineExecutable
{
	public class ExecutionArguments
	{
		/// <summary>
		/// The receivingCrmConnection argument is stored in TargetCrmConnection.
		/// </summary>
		public ExecutionArguments(SourceCrmConnection sourceCrmConnection, ReceivingCrmConnection receivingCrmConnection, SetProgressDescription descriptionSetter, SetProgressValue valueSetter, WriteLog logWriter, WriteError errorWriter)
		{
			SourceCrmConnection = sourceCrmConnection;
			TargetCrmConnection = receivingCrmConnection;
			DescriptionSetter = descriptionSetter;
			ValueSetter = valueSetter;
			LogWriter = logWriter;
			ErrorWriter = errorWriter;
		}

		public SourceCrmConnection SourceCrmConnection;
		public ReceivingCrmConnection TargetCrmConnection;
		public SetProgressDescription DescriptionSetter;
		public SetProgressValue ValueSetter;
		public WriteLog LogWriter;
		public WriteError ErrorWriter;
	}
}
