// Stand-in for IIOP.NET, which no package registry serves. It does not speak IIOP: IiopChannel hands each
// call on to Mono's own .NET Remoting TCP channel, bound to 127.0.0.1 on a free port. An IOR here is "IOR:"
// followed by the hex of the server object's tcp:// URL.
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;
using System.Text;
using System.Threading;

namespace Ch.Elca.Iiop.Idl
{
    /// <summary>
    /// Marker of the types that stand for IDL entities.
    /// </summary>
    public interface IIdlEntity
    {
    }
}

namespace omg.org.CORBA
{
    /// <summary>
    /// Base of the IDL exceptions: carries their public fields across the channel.
    /// </summary>
    [Serializable]
    public abstract class AbstractUserException : Exception
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        protected AbstractUserException()
        {
        }

        /// <summary>
        /// Deserialization constructor: reads back the public fields.
        /// </summary>
        protected AbstractUserException(SerializationInfo p_info, StreamingContext p_context) : base(p_info, p_context)
        {
            foreach (FieldInfo field in GetType().GetFields())
            {
                field.SetValue(this, p_info.GetValue(field.Name, field.FieldType));
            }
        }

        /// <summary>
        /// Writes the public fields beside the exception's own data.
        /// </summary>
        public override void GetObjectData(SerializationInfo p_info, StreamingContext p_context)
        {
            base.GetObjectData(p_info, p_context);
            foreach (FieldInfo field in GetType().GetFields())
            {
                p_info.AddValue(field.Name, field.GetValue(this), field.FieldType);
            }
        }
    }
}

namespace Ch.Elca.Iiop
{
    /// <summary>
    /// Client and server channel: each instance listens on its own free port of 127.0.0.1,
    /// so that callbacks reach the side that registered it.
    /// </summary>
    public class IiopChannel : IChannelSender, IChannelReceiver
    {
        private static int s_iInstances;

        private readonly TcpChannel m_tcpChannel;

        /// <summary>
        /// Constructor.
        /// </summary>
        public IiopChannel()
        {
            IDictionary properties = new Hashtable();
            properties["name"] = "iiop" + Interlocked.Increment(ref s_iInstances);
            properties["port"] = 0;
            properties["bindTo"] = "127.0.0.1";
            properties["machineName"] = "127.0.0.1";
            BinaryServerFormatterSinkProvider serverSinkProvider = new BinaryServerFormatterSinkProvider();
            serverSinkProvider.TypeFilterLevel = TypeFilterLevel.Full;
            m_tcpChannel = new TcpChannel(properties, new BinaryClientFormatterSinkProvider(), serverSinkProvider);
        }

        public string ChannelName
        {
            get { return m_tcpChannel.ChannelName; }
        }

        public int ChannelPriority
        {
            get { return m_tcpChannel.ChannelPriority; }
        }

        public object ChannelData
        {
            get { return m_tcpChannel.ChannelData; }
        }

        public string Parse(string p_stringUrl, out string p_stringObjectUri)
        {
            return m_tcpChannel.Parse(ToTcpUrl(p_stringUrl), out p_stringObjectUri);
        }

        public IMessageSink CreateMessageSink(string p_stringUrl, object p_remoteChannelData, out string p_stringObjectUri)
        {
            string stringTcpUrl = ToTcpUrl(p_stringUrl);
            IMessageSink messageSink = m_tcpChannel.CreateMessageSink(stringTcpUrl, p_remoteChannelData, out p_stringObjectUri);
            return stringTcpUrl == p_stringUrl || messageSink == null ? messageSink : new IorSink(messageSink, stringTcpUrl);
        }

        public string[] GetUrlsForUri(string p_stringObjectUri)
        {
            return m_tcpChannel.GetUrlsForUri(p_stringObjectUri);
        }

        public void StartListening(object p_data)
        {
            m_tcpChannel.StartListening(p_data);
        }

        public void StopListening(object p_data)
        {
            m_tcpChannel.StopListening(p_data);
        }

        /// <summary>
        /// Decodes an IOR into the tcp:// URL it holds; other URLs are returned as they are.
        /// </summary>
        private static string ToTcpUrl(string p_stringUrl)
        {
            if (p_stringUrl == null || !p_stringUrl.StartsWith("IOR:"))
            {
                return p_stringUrl;
            }
            byte[] url = new byte[(p_stringUrl.Length - 4) / 2];
            for (int i = 0; i < url.Length; i++)
            {
                url[i] = Convert.ToByte(p_stringUrl.Substring(4 + 2 * i, 2), 16);
            }
            return Encoding.ASCII.GetString(url);
        }

        /// <summary>
        /// Sends the calls made through an IOR to the tcp:// URL that it holds.
        /// </summary>
        private class IorSink : IMessageSink
        {
            private readonly IMessageSink m_nextSink;
            private readonly string m_stringTcpUrl;

            public IorSink(IMessageSink p_nextSink, string p_stringTcpUrl)
            {
                m_nextSink = p_nextSink;
                m_stringTcpUrl = p_stringTcpUrl;
            }

            public IMessageSink NextSink
            {
                get { return m_nextSink; }
            }

            public IMessage SyncProcessMessage(IMessage p_message)
            {
                p_message.Properties["__Uri"] = m_stringTcpUrl;
                return m_nextSink.SyncProcessMessage(p_message);
            }

            public IMessageCtrl AsyncProcessMessage(IMessage p_message, IMessageSink p_replySink)
            {
                p_message.Properties["__Uri"] = m_stringTcpUrl;
                return m_nextSink.AsyncProcessMessage(p_message, p_replySink);
            }
        }
    }
}
