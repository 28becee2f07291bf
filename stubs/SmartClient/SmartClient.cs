// Stand-in for the host program's library (Bloomberg.SmartClient): only the members that the
// control calls, and Publish and Sent, through which a program that plays the host sends
// operations and sees the talkback. The image server is a folder that GTKCATALOG_IMAGE_FOLDER names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Bloomberg.SmartClient.WpfHost
{
    /// <summary>The host's base class for the root element that it shows.</summary>
    public class HostingControl : System.Windows.Controls.UserControl
    {
    }
}

namespace Bloomberg.SmartClient.ClientServices.ApplicationAggregateProperties
{
    public enum MessageEncoding
    {
        XML,
        BER
    }

    public delegate void MessageHandler(string schemaName, System.Version version, MessageEncoding encoding, byte[] data);

    public class SCAggregateConnector
    {
        private static readonly List<SCAggregateConnector> s_accepting = new List<SCAggregateConnector>();

        private MessageHandler m_subscribers;

        /// <summary>Raised by Send on the sender's thread: the host's view of the talkback.</summary>
        public static event MessageHandler Sent;

        public void Subscribe(MessageHandler handler)
        {
            this.m_subscribers += handler;
        }

        public void AcceptExternalPropertyChanges()
        {
            lock (SCAggregateConnector.s_accepting)
            {
                SCAggregateConnector.s_accepting.Add(this);
            }
        }

        public void Send(string schemaName, System.Version version, MessageEncoding encoding, byte[] data)
        {
            MessageHandler handler = SCAggregateConnector.Sent;
            if (handler != null)
            {
                handler(schemaName, version, encoding, data);
            }
        }

        /// <summary>
        /// The host's side: hands a message, on the calling thread, to the subscribers of every
        /// connector that accepts external changes.
        /// </summary>
        public static void Publish(string schemaName, System.Version version, MessageEncoding encoding, byte[] data)
        {
            SCAggregateConnector[] connectors;
            lock (SCAggregateConnector.s_accepting)
            {
                connectors = SCAggregateConnector.s_accepting.ToArray();
            }
            foreach (SCAggregateConnector connector in connectors)
            {
                MessageHandler handler = connector.m_subscribers;
                if (handler != null)
                {
                    handler(schemaName, version, encoding, data);
                }
            }
        }
    }
}

namespace Bloomberg.SmartClient.ClientServices
{
    public delegate void GetImageByIdCallback(uint imageId, object cookie, GetImageByIdResult result);

    public class GetImageByIdResult
    {
        internal GetImageByIdResult(bool isCompleted, string errorMessage, string imagePath)
        {
            this.IsCompleted = isCompleted;
            this.ErrorMessage = errorMessage;
            this.ImagePath = imagePath;
        }

        public bool IsCompleted { get; private set; }

        public string ErrorMessage { get; private set; }

        public string ImagePath { get; private set; }
    }

    /// <summary>
    /// The image server: copies &lt;imageId&gt;.png from the folder that GTKCATALOG_IMAGE_FOLDER
    /// names into the cache file that the control looks for, off the calling thread, and calls
    /// back on the SynchronizationContext of the call.
    /// </summary>
    public static class ImageSource
    {
        public const string FolderVariable = "GTKCATALOG_IMAGE_FOLDER";

        /// <summary>The requests that have neither called back nor been cancelled.</summary>
        private static readonly List<Request> s_pending = new List<Request>();

        private sealed class Request
        {
            internal uint ImageId;
        }

        public static void GetImageById(uint imageId, object cookie, GetImageByIdCallback callback)
        {
            SynchronizationContext context = SynchronizationContext.Current ?? new SynchronizationContext();
            Request request = new Request { ImageId = imageId };
            lock (ImageSource.s_pending)
            {
                ImageSource.s_pending.Add(request);
            }
            ThreadPool.QueueUserWorkItem(unused =>
            {
                GetImageByIdResult result = ImageSource.Fetch(imageId);
                context.Post(unused2 =>
                {
                    bool pending;
                    lock (ImageSource.s_pending)
                    {
                        pending = ImageSource.s_pending.Remove(request);
                    }
                    if (pending)
                    {
                        callback(imageId, cookie, result);
                    }
                }, null);
            });
        }

        public static void Cancel(uint imageId)
        {
            lock (ImageSource.s_pending)
            {
                ImageSource.s_pending.RemoveAll(request => request.ImageId == imageId);
            }
        }

        private static GetImageByIdResult Fetch(uint imageId)
        {
            string folder = Environment.GetEnvironmentVariable(ImageSource.FolderVariable);
            if (String.IsNullOrEmpty(folder))
            {
                return new GetImageByIdResult(false, "No image folder: " + ImageSource.FolderVariable + " is not set", null);
            }
            string source = Path.Combine(folder, imageId + ".png");
            if (!File.Exists(source))
            {
                return new GetImageByIdResult(false, "No image file " + source, null);
            }
            try
            {
                string cachePath = Path.Combine(Path.GetTempPath(), @"Bloomberg\temp\img_" + imageId + ".blp");
                Directory.CreateDirectory(Path.GetDirectoryName(cachePath));
                File.Copy(source, cachePath, true);
                return new GetImageByIdResult(true, null, cachePath);
            }
            catch (IOException ex)
            {
                // Another request may be copying the same image just now.
                return new GetImageByIdResult(false, ex.Message, null);
            }
        }
    }
}
