/*
 * Declares the Strategy Network package service and its session-cached client, whose methods each
 * forward to the WCF channel. getFullPackage returns the content in one call, while
 * startDownloadingPackage returns a DownloadKey whose UUID getPackage takes.
 */
using System;
using System.ServiceModel;
using StrategyNetworkProxy.proxies.packageservice;

namespace com.quadaro.strategynetwork.proxies.packageservice
{
    [ServiceContract]
    public interface IPackageService
    {
        [OperationContract]
        PackageItem getPackageInfo2(string elVersion);

        [OperationContract]
        PackageItem getFullPackage(PackageRequest request);

        [OperationContract]
        DownloadKey startDownloadingPackage(PackageRequest request);

        /// <summary>
        /// Faults with FileNotReadyFault while the started download is being prepared.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(FileNotReadyFault))]
        PackageItem getPackage(Guid uuid);
    }

    public class PackageServiceClient : SessionClient<IPackageService, PackageServiceClient>, IPackageService
    {
        /// <summary>
        /// The name picks the PackageService endpoint in the config file.
        /// </summary>
        public PackageServiceClient() : base("PackageService")
        {
        }

        public PackageItem getPackageInfo2(string elVersion)
        {
            return Channel.getPackageInfo2(elVersion);
        }

        public PackageItem getFullPackage(PackageRequest request)
        {
            return Channel.getFullPackage(request);
        }

        public DownloadKey startDownloadingPackage(PackageRequest request)
        {
            return Channel.startDownloadingPackage(request);
        }

        /// <summary>
        /// A FileNotReadyFault reaches the caller as a FaultException&lt;FileNotReadyFault&gt;
        /// whose detail holds WaitForNextAttempt.
        /// </summary>
        public PackageItem getPackage(Guid uuid)
        {
            return Channel.getPackage(uuid);
        }
    }
}
