using ConfigManagerApi.Constants;
using System;

namespace ConfigManagerApi
{
    /// <summary>
    /// Managed contract for starting, stopping and refreshing the service and for reading and
    /// writing configuration per source.
    /// </summary>
    public interface IConfigManagerAPI
    {
        /// <summary>
        /// Initialize API and local cache.
        /// </summary>
        /// <param name="tenantId"> ECS tenant ID </param>
        /// <param name="deviceId"> ECS device ID </param>
        /// <param name="userId"> ECS user ID </param>
        /// <param name="workingDirPath"> Path to C# API working directory</param>
        /// <returns> Boolean indicating if API initialization completed without fatal errors </returns>
        bool initialize(
            string tenantId,
            string deviceId,
            string userId,
            string workingDirPath);

        /// <summary>
        /// Uninitialize API and stop embedded CM library.
        /// </summary>
        /// <returns> Boolean indicating if API uninitialization completed without fatal errors </returns>
        bool unInitialize();

        /// <summary>
        /// Refresh C# API ECS context.
        /// </summary>
        /// <param name="tenantId"> ECS tenant ID </param>
        /// <param name="deviceId"> ECS device ID </param>
        /// <param name="userId"> ECS user ID </param>
        /// <param name="workingDirectoryPath"> Path to C# API working directory</param>
        /// <returns>Boolean indicating if refresh completed without fatal errors </returns>
        bool refresh(
            string tenantId,
            string deviceId,
            string userId,
            string workingDirectoryPath);

        /// <summary>
        /// Update configuration data without event being generated.
        /// </summary>
        /// <param name="source"> CM configuration source </param>
        /// <param name="configData"> stringified JSON representation of configuration data </param>
        /// <returns> Boolean indicating if the configuration data was successfully updated </returns>
        bool updateConfiguration(
            CMConfigurationSource source,
            string configData);

        /// <summary>
        /// Retrieve config data.
        /// </summary>
        /// <param name="source"> CM configuration source </param>
        /// <returns> stringified JSON configuration data </returns>
        string getConfiguration(
            CMConfigurationSource source);
    }
}

namespace ConfigManagerApi.Constants
{
    /// <summary>
    /// Event kinds that can be delivered to OnEvent subscribers.
    /// </summary>
    public enum CMEvent
    {
        Incident
    }
    /// <summary>
    /// Sources come in groups of SDPV1, SDPV2 and plain variants for each area; DpcPolicy has no
    /// SDPV2 member.
    /// </summary>
    public enum CMConfigurationSource
    {
        SDPV1Global,
        SDPV2Global,
        Global,

        SDPV1Swg,
        SDPV2Swg,
        Swg,

        SDPV1UserProfile,
        SDPV2UserProfile,
        UserProfile,

        SDPV1DpcPolicy,
        DpcPolicy
    }
}
