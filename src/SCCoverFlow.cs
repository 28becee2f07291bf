/*
 * Hosts the catalog control and links it both ways to an aggregate connector. Init creates the
 * connector and a YayControlImp, shows the latter's content, forwards its talkback to the
 * connector's Send, subscribes to incoming schema messages and then accepts external property
 * changes. Incoming "gtkcatalog" messages become calls to HandleCatalogOperation.
 */
using System;
using System.Windows.Threading;
using Bloomberg.SmartClient.ClientServices.ApplicationAggregateProperties;
using Bloomberg.SmartClient.WpfHost;
using BloombergLP.BDE;

namespace Bloomberg.GtkComponentBrowser
{
    public static class Program
    {
        /// <summary>
        /// Entry point for the host: args is ignored and a new SCCoverFlow is returned as the root
        /// element.
        /// </summary>
        public static System.Windows.UIElement CreateRootElement(string[] args)
        {
            return new SCCoverFlow();
        }
    }

    public class SCCoverFlow : HostingControl
    {
        private SCAggregateConnector m_AggConnector;
        private YayControlImp m_yayImp;

        public SCCoverFlow()
        {
            this.Init();
        }

        private void Init()
        {
            m_AggConnector = new SCAggregateConnector();

            m_yayImp = new YayControlImp();
            this.Content = this.m_yayImp.Content;
            
            m_yayImp.OnTalkback += m_AggConnector.Send;
            m_AggConnector.Subscribe(OnSchemaMessage);
            m_AggConnector.AcceptExternalPropertyChanges();
        }
        
        private void InvokeOnSelf(Action action)
        {
            // BeginInvoke queues the action and returns at once; the action runs later at Normal
            // priority on the thread that owns this control.
            this.Dispatcher.BeginInvoke(action, DispatcherPriority.Normal);
        }
        
        /// <summary>
        /// Operations are decoded here and then applied later on this control's dispatcher. Any
        /// encoding other than XML or BER, and any other schema name, throws.
        /// </summary>
        private void OnSchemaMessage(string schemaName, Version version, MessageEncoding encoding, byte[] data)
        {
            switch (schemaName)
            {
                case "gtkcatalog":
                    // The aggregate is typed as the schema's "operation", from the same schema
                    // YayControlImp uses for talkback.
                    bcemAggregate agg = new bcemAggregate(m_yayImp.GetSchema(), "operation");
                    if (encoding == MessageEncoding.XML)
                    {
                        // XML arrives as UTF-8 bytes and is turned into a string first; BER is
                        // decoded from the bytes directly.
                        string xmlString = System.Text.Encoding.UTF8.GetString(data);
                        agg.XmlDecode(xmlString);
                    }
                    else if (encoding == MessageEncoding.BER)
                    {
                        agg.BerDecode(data);
                    }
                    else
                    {
                        throw new Exception("Invalid encoding: '" + encoding + "'");
                    }

                    InvokeOnSelf(() => this.m_yayImp.HandleCatalogOperation(agg));
                    break;
                default:
                    throw new Exception("Invalid schema: '" + schemaName + "'");
            }
        }
    }
}
