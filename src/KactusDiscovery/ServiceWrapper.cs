using System.ServiceModel;

namespace KactusDiscovery
{
    /// <summary>
    /// Builds the WCF channel to the application server. The address is
    /// net.tcp://host:port/ContractName on a NetTcpBinding without security, which carries the
    /// session that the contract requires.
    /// </summary>
    public class ServiceWrapper<T>
    {
        /// <summary>
        /// Creates the channel to the server at pStServidor (host name) and pStPuerto (port).
        /// </summary>
        public ServiceWrapper(string pStServidor, string pStPuerto)
        {
            ChannelFactory<T> factory = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None),
                new EndpointAddress("net.tcp://" + pStServidor + ":" + pStPuerto + "/" + typeof(T).Name));
            Channel = factory.CreateChannel();
        }

        /// <summary>
        /// The channel, which also implements IChannel.
        /// </summary>
        public T Channel { get; private set; }
    }
}
