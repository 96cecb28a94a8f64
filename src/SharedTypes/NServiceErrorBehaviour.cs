/*
 * Server-side WCF error handling that can be enabled from configuration. As a service behavior, it
 * adds itself to every channel dispatcher's error handlers. HandleError logs the exception, and
 * ProvideFault replaces the outgoing fault with a receiver fault that carries the exception
 * message. The REST subclass answers with a JSON NServiceCallResult instead.
 */
using ZENMETRA.Common.Localization.ResourcePool;
using ZENMETRA.Common.Utils.Diagnostics.Tracing;
using ZENMETRA.Common.Utils.Extensions;
using System;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Collections.ObjectModel;

namespace ZENMETRA.Platform.Services.Client.SharedTypes
{
    public class NServiceErrorBehaviour : BehaviorExtensionElement, IErrorHandler, IServiceBehavior
    {
        public bool IncludeExceptionDetails { get; set; }

        /// <summary>
        /// Returning the runtime type lets a configured subclass, such as the REST one, be the
        /// behavior that is created.
        /// </summary>
        public override Type BehaviorType { get { return (this.GetType()); } }
        #region BehaviorExtensionElement

        protected override object CreateBehavior()
        {
            // The configured type (the REST subclass too) and its setting carry over.
            var behaviour = (NServiceErrorBehaviour)Activator.CreateInstance(GetType());
            behaviour.IncludeExceptionDetails = IncludeExceptionDetails;
            return behaviour;
        }

        #endregion

        #region IErrorHandler

        protected virtual Message CreateFaultedMessage(Exception error, MessageVersion version)
        {
            var faultCode = System.ServiceModel.FaultCode.CreateReceiverFaultCode("FaultedException", "ZENMETRA.Service.Error");
            // With details on, the fault carries an ExceptionDetail that includes the type and
            // stack trace. Without them, only the message is sent.
            var faultException = IncludeExceptionDetails ?
                                                        new FaultException<ExceptionDetail>(new ExceptionDetail(error), error.Message, faultCode)
                                                        :
                                                        new FaultException(error.Message, faultCode);

            var messageFault = faultException.CreateMessageFault();
            return Message.CreateMessage(version, messageFault, faultException.Action);
        }
        public bool HandleError(Exception error)
        {
            NTrace.Instance().Error(string.Format(Resource.Translator.Translate(Resource.ServicesClientResources.UnexpectedErrorHandledConverted), typeof(FaultException).Name, error.Message), error);
            // Returning true marks the error as handled, so WCF doesn't abort the session or
            // instance context.
            return true;
        }


        public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
            // Whatever fault the runtime prepared is replaced.
            fault = CreateFaultedMessage(error, version);
        }

        #endregion

        #region IServiceBehavior

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (ChannelDispatcher dispatcher in serviceHostBase.ChannelDispatchers)
            {
                dispatcher.ErrorHandlers.Add(this);
            }
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }

        #endregion
    }

    public class NRestServiceErrorBehaviour : NServiceErrorBehaviour
    {
        protected override Message CreateFaultedMessage(Exception error, MessageVersion version)
        {
            // This depends on WebOperationContext.Current, so it only works inside a web HTTP
            // operation.
            return WebOperationContext.Current.CreateJsonResponse(new NServiceCallResult(error));
        }
    }
}
