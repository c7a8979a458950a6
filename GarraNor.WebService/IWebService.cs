/*
 * WCF service contract for reporting devices with their collectors, refreshing device timestamps,
 * looking up device IDs and reading the collector list as XML.
 */
using GarraNor.Data.Contracts;
using System.ServiceModel; 
using System.ServiceModel.Web; 
using System.Web.Services;

namespace GarraNor.WebService 
{ 
	/// Interface:  IWebService 
	[ServiceContract]
	internal interface IWebService 
	{ 
		[OperationContract]
		void AddOrUpdateDevice(GarraNor.Data.Contracts.Device Device, GarraNor.Data.Contracts.Collector Coll);
		[OperationContract]
		void UpdateDeviceTimestamp(GarraNor.Data.Contracts.Device Device); 
		/// <summary>
		/// The implementation returns 0 when the lookup throws.
		/// </summary>
		[OperationContract]
		long GetDeviceID(GarraNor.Data.Contracts.Device Device); 
		[OperationContract]
		string GetCollectorListXML(); 
	} 	
}
