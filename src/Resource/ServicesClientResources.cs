/*
 * Lists the message keys of the services client, which the attributes tie to the project initials
 * "SvcClient" and to the Content resource type for localized text. Members marked
 * NProjectErrorCode carry error codes 1 through 9, and the rest have no code attribute.
 */
namespace ZENMETRA.Platform.Services.Client.Resource
{
    using ZENMETRA.Common.ErrorRepository;
    using ZENMETRA.Common.ErrorRepository.Attributes;
    using ZENMETRA.Common.Localization.Attributes;

    using Resource = ZENMETRA.Platform.Services.Client.Resource.Content;

    /// <summary>
    /// Provides repository class for project error and localization messages.
    /// </summary>
    [NProjectInitials("SvcClient", typeof(ServicesClientResources))]
    [NLanguageResource("ZENMETRA.Platform.Services.Client.Resource.Content", typeof(Resource))]
    public enum ServicesClientResources
    {
        [NProjectErrorCode(1)]
        ErrorOnClosingConnection,
        [NProjectErrorCode(2)]
        ErrorOnEstablishingServiceConnection,
        [NProjectErrorCode(3)]
        ErrorOnEndPoint_RetryingInSecs,
        ClosingCallback,
        ClosingConnection,
        UnexpectedErrorHandledConverted,
        RetryingInSecs,
        /// <summary>
        /// The error code comes from the attribute, not from the enum position: this member's enum
        /// value is 7 (counting from 0), but its code is 4.
        /// </summary>
        [NProjectErrorCode(4)]
        MaxRetryCountExceeded_CancellinOpr,
        ConnectionIsClosed,
        [NProjectErrorCode(5)]
        ServiceAddrCannotBeEmpty,
        ConnectionIsFaulted,
        [NProjectErrorCode(6)]
        EndPointNotFound,
        [NProjectErrorCode(7)]
        ErrorWhileClosingHost,
        [NProjectErrorCode(8)]
        ErrorAfterOpeningEndPoint,
        InitializingConnectionScaler,
        ConnectionScalerInitialized,
        ConnectionScalerTaskClosed,
        [NProjectErrorCode(9)]
        ErrorClosingConnectionScalerTask,
        /// <summary>
        /// The last three members have no error code attribute.
        /// </summary>
        ErrorWhileScalingConnections,
        ErrorClosingConnectionCloserTask,
        ConnectionCloserTaskClosed
    }
}
