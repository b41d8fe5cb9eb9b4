using SiteRemoteNG.Framework.Serialization;

namespace SiteRemoteNG.Framework.Communication.Web
{
    /// <summary>
    /// This struct is used to specify additional caller information.
    /// </summary>
    public struct MessageContext
    {
        /// <summary>
        /// Additional information such as timeout can be passed with State parameter.
        /// Concrete serializers may directly serialize state to wire, i.e. they don't care whether state is a timeout or some credentials.
        /// Inside serializers 'State' is interpreted as timeout only when concrete serializers define that argument.
        /// </summary>
        public object State { get; set; }

        /// <summary>
        /// This property turns RunAsync of WebMethodClient to services style method.
        /// For MSMQ it means <see cref="MessageAddress"/> is a name or path to queue.
        /// For HTTP it may mean nothing or name of controller.
        /// </summary>
        public string MessageAddress { get; set; }
    }
}
