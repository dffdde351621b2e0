/*
 * Logs any exception that escapes a WCF service operation to the service's message log and reports
 * it as handled, leaving the outgoing fault message untouched.
 */
using System;
using System.ServiceModel.Dispatcher;

using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
namespace AetherServiceLib
{
    public class FaultErrorHandler : IErrorHandler
    {
        public bool HandleError(Exception error)
        {
            AetherInterfaceImpl.LogMessage("---------FaultErrorHandler (Unhandled exception from service) ------------");
            AetherInterfaceImpl.LogMessage(error.Message);
            AetherInterfaceImpl.LogMessage(error.StackTrace);
            AetherInterfaceImpl.LogMessage("--------------------------------------------------------------------------");
            // Returning true tells WCF the error is handled, so it does not abort the session or
            // the instance context.
            return true;
        }

        public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
        }
    }
}
