using System.ServiceModel;

namespace Licensing
{
	/// <summary>
	/// The licence server's WCF contract, called by ActivationSession's heartbeat.
	/// </summary>
	[ServiceContract]
	internal interface ILicenseService
	{
		[OperationContract]
		byte[] Validate(byte[] request);
	}
}
