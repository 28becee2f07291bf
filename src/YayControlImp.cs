/*
 * Drives a catalog control from "gtkcatalog" operations and reports the user's selections back as
 * BER-encoded talkback. HandleCatalogOperation applies each operation to the control, and for
 * added or updated items it queues their image ids for prefetching. Prefetching runs in short
 * slices at ApplicationIdle priority on the control's dispatcher, skipping ids whose file is
 * already in the temp cache and capping the fetches in flight. Separately, each item with an image
 * asks for it through its ensure-image events; those requests collect in _queuedImages, and
 * LoadQueuedImages loads cached files and requests the rest. Callbacks from image requests are
 * marshalled back to the dispatcher before they touch this state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BloombergLP.BDE;
using Bloomberg.SmartClient.ClientServices;
using Bloomberg.SmartClient.ClientServices.ApplicationAggregateProperties;
using Bloomberg.YayControl;

namespace Bloomberg.GtkComponentBrowser
{
    public class YayControlImp
    {
        /// <summary>
        /// This class raises it only with schema "gtkcatalog", version 1.0 and BER encoding.
        /// </summary>
        public delegate void TalkbackHandler(string schemaName, System.Version version, Bloomberg.SmartClient.ClientServices.ApplicationAggregateProperties.MessageEncoding encoding, byte[] data);

        /// <summary>
        /// Ids one PrefetchImages call examines before it reschedules itself, so a long run of
        /// cached ids does not hold the dispatcher; for example, 120 cached ids are scanned in
        /// calls of 50, 50 and 20.
        /// </summary>
        private const int MAX_PREFETCH_CHECKS = 50;

        /// <summary>
        /// Cap on prefetch requests started and not yet completed; at the cap prefetching pauses
        /// until a completion resumes it.
        /// </summary>
        private const int MAX_OUTSTANDING_REQUESTS = 100;

        private Bloomberg.YayControl.ICatalogControl m_control;

        /// <summary>
        /// Shown while an item's image is pending and passed to the control as its loading image;
        /// stays null if the embedded resource is missing.
        /// </summary>
        private readonly System.Windows.Media.ImageSource m_loadingBackImage;

        private readonly System.Windows.Media.ImageSource m_loadingIconImage;

        /// <summary>
        /// Shown for image id 0 and when an image cannot be fetched or decoded.
        /// </summary>
        private readonly System.Windows.Media.ImageSource m_notAvailImage;

        /// <summary>
        /// The scheduled prefetch call, or null when there is none; addItems and updateItems start
        /// a pass only when it is null. Each reschedule replaces it, and PrefetchImages sets it to
        /// null once the id list is empty.
        /// </summary>
        private System.Windows.Threading.DispatcherOperation m_bgImgOp = null;

        /// <summary>
        /// Parsed once and shared by all instances; stays null until GetSchema finds the schema
        /// resource.
        /// </summary>
        private static BloombergLP.BDE.bdemSchema s_schema = null;

        /// <summary>
        /// Image ids requested by prefetching whose completion has not yet come back; "clear"
        /// cancels them.
        /// </summary>
        private System.Collections.Generic.HashSet<uint> _outstanding_requests = new System.Collections.Generic.HashSet<uint>();

        /// <summary>
        /// Image ids that prefetching has yet to examine, in the order their items were added. All
        /// operations share it, so only one prefetch pass runs at a time.
        /// </summary>
        private System.Collections.Generic.List<uint> _prefetch_ids = new System.Collections.Generic.List<uint>();

        /// <summary>
        /// Item id to image id for items waiting for LoadQueuedImages; keyed by item id, so a
        /// repeated request overwrites its entry.
        /// </summary>
        private System.Collections.Generic.Dictionary<int, uint> _queuedImages = new System.Collections.Generic.Dictionary<int, uint>();

        /// <summary>
        /// Decodes the first frame of each embedded PNG, then sets up the control in carousel mode
        /// before wiring its selection events.
        /// </summary>
        public YayControlImp()
        {
            System.IO.Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Bloomberg.GtkComponentBrowser.Resources.loading_back.png");
            if (stream != null)
            {
                System.Windows.Media.Imaging.PngBitmapDecoder backDecoder = new System.Windows.Media.Imaging.PngBitmapDecoder(stream, System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat, System.Windows.Media.Imaging.BitmapCacheOption.Default);
                this.m_loadingBackImage = backDecoder.Frames[0];
            }

            stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Bloomberg.GtkComponentBrowser.Resources.loading_icon.png");
            if (stream != null)
            {
                System.Windows.Media.Imaging.PngBitmapDecoder iconDecoder = new System.Windows.Media.Imaging.PngBitmapDecoder(stream, System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat, System.Windows.Media.Imaging.BitmapCacheOption.Default);
                this.m_loadingIconImage = iconDecoder.Frames[0];
            }

            stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Bloomberg.GtkComponentBrowser.Resources.notavail.png");
            if (stream != null)
            {
                System.Windows.Media.Imaging.PngBitmapDecoder notAvailDecoder = new System.Windows.Media.Imaging.PngBitmapDecoder(stream, System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat, System.Windows.Media.Imaging.BitmapCacheOption.Default);
                this.m_notAvailImage = notAvailDecoder.Frames[0];
            }

            this.m_control = new Bloomberg.YayControl.YayControl();
            this.m_control.SetLoadingImage(this.m_loadingBackImage, this.m_loadingIconImage);
            this.m_control.SetNotAvailImage(this.m_notAvailImage);
            this.m_control.SetCarouselMode();
            this.m_control.SelectedItemChanged += new System.EventHandler(this.m_control_SelectedItemChanged);
            this.m_control.SelectedItemExecuted += new System.EventHandler(this.m_control_SelectedItemExecuted);
        }

        /// <summary>
        /// Sends an "itemSelected" talkback choice with the item id; nothing is sent when no item
        /// is selected or nobody listens.
        /// </summary>
        private void m_control_SelectedItemChanged(object sender, System.EventArgs e)
        {
            Bloomberg.YayControl.ACatalogItem item = this.m_control.SelectedItem;
            // Copied to a local so an unsubscribe between the null check and the call cannot leave
            // it null.
            YayControlImp.TalkbackHandler handler = this.OnTalkback;
            if (item != null && handler != null) {
                BloombergLP.BDE.bcemAggregate talkback = new BloombergLP.BDE.bcemAggregate(this.GetSchema(), "talkback");
                BloombergLP.BDE.bcemAggregate selected = talkback.makeSelection("itemSelected");
                selected.setField("id", item.Id);
                handler("gtkcatalog", new System.Version(1, 0), Bloomberg.SmartClient.ClientServices.ApplicationAggregateProperties.MessageEncoding.BER, talkback.BerEncode());
            }
        }

        /// <summary>
        /// Same as the selection handler, but with the "itemActivated" choice when the selected
        /// item is executed.
        /// </summary>
        private void m_control_SelectedItemExecuted(object sender, System.EventArgs e)
        {
            Bloomberg.YayControl.ACatalogItem item = this.m_control.SelectedItem;
            YayControlImp.TalkbackHandler handler = this.OnTalkback;
            if (item != null && handler != null) {
                BloombergLP.BDE.bcemAggregate talkback = new BloombergLP.BDE.bcemAggregate(this.GetSchema(), "talkback");
                BloombergLP.BDE.bcemAggregate activated = talkback.makeSelection("itemActivated");
                activated.setField("id", item.Id);
                handler("gtkcatalog", new System.Version(1, 0), Bloomberg.SmartClient.ClientServices.ApplicationAggregateProperties.MessageEncoding.BER, talkback.BerEncode());
            }
        }

        /// <summary>
        /// Parses and caches the schema on the first successful call. If the resource is absent it
        /// returns null, and because s_schema stays null, the next call tries again.
        /// </summary>
        public BloombergLP.BDE.bdemSchema GetSchema()
        {
            if (YayControlImp.s_schema == null) {
                System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
                System.IO.Stream stream = assembly.GetManifestResourceStream("Bloomberg.GtkComponentBrowser.GtkCatalogSchema.xsd");
                if (stream == null) {
                    return null;
                }
                using (System.IO.StreamReader reader = new System.IO.StreamReader(stream)) {
                    YayControlImp.s_schema = new BloombergLP.BDE.bdemSchema(reader.ReadToEnd());
                }
            }
            return YayControlImp.s_schema;
        }

        public event YayControlImp.TalkbackHandler OnTalkback;

        public object Content
        {
            get
            {
                return this.m_control;
            }
        }

        /// <summary>
        /// The aggregate is a choice: selector names the operation and selection holds its fields.
        /// Unknown selectors are ignored.
        /// </summary>
        public void HandleCatalogOperation(BloombergLP.BDE.bcemAggregate agg)
        {
            System.Diagnostics.Trace.WriteLine(agg.print());
            BloombergLP.BDE.bcemAggregate op = agg.selection;
            string selector = agg.selector;
            switch (selector) {
                // Prefetch state is reset only while m_bgImgOp is set, that is, while a pass is
                // scheduled or paused: the pending call is aborted, outstanding requests are
                // cancelled and both id collections are emptied.
                case "clear":
                    this.m_control.RemoveAllItems();
                    if (this.m_bgImgOp != null) {
                        this.m_bgImgOp.Abort();
                        this.m_bgImgOp = null;
                        foreach (uint requestId in this._outstanding_requests)
                        {
                            Bloomberg.SmartClient.ClientServices.ImageSource.Cancel(requestId);
                        }
                        this._outstanding_requests.Clear();
                        this._prefetch_ids.Clear();
                    }
                    break;
                // Items are appended in message order, each showing its placeholder image until
                // the real one arrives through its ensure-image events.
                case "addItems":
                {
                    var imageIds = new List<uint>();

                    BloombergLP.BDE.bcemAggregate items = op.field("items");
                    BloombergLP.BDE.bcemAggregate selection = op.field("selection");

                    for (var i = 0; i < items.length; ++i)
                    {
                        BloombergLP.BDE.bcemAggregate item = items[i];
                        
                        System.Windows.Media.ImageSource bitmap;
                        Bloomberg.YayControl.ACatalogItem yayItem = this.MakeYayItem(item, out bitmap);
                        this.m_control.AppendItem(yayItem, bitmap);
                        
                        imageIds.Add((uint)item.field("imageId").asInt());
                    }
                    
                    if (!selection.isNull && !selection.isUnset)
                    {
                        this.m_control.SelectItemNoEvent(this.m_control.FindItem(selection.asInt()));
                    }
                    
                    // Falls back to the first item when no selection was given or the given one
                    // left nothing selected.
                    if (this.m_control.SelectedItem == null)
                    {
                        this.m_control.SelectFirstItemNoEvent();
                    }

                    // The ids go to the pass that is still running, if any, so "clear" stops all
                    // prefetching; a new pass starts only when none runs.
                    this._prefetch_ids.AddRange(imageIds);
                    if (this.m_bgImgOp == null)
                    {
                        this.m_bgImgOp = this.m_control.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new System.Action(() => PrefetchImages(this._prefetch_ids)));
                    }
                    break;
                }
                // Like addItems, except that an item whose id is already present is replaced in
                // place rather than appended.
                case "updateItems":
                {
                    var imageIds = new List<uint>();

                    BloombergLP.BDE.bcemAggregate items = op.field("items");
                    BloombergLP.BDE.bcemAggregate selection = op.field("selection");

                    for (var i = 0; i < items.length; ++i)
                    {
                        BloombergLP.BDE.bcemAggregate item = items[i];
                        
                        System.Windows.Media.ImageSource bitmap;
                        Bloomberg.YayControl.ACatalogItem yayItem = this.MakeYayItem(item, out bitmap);
                        
                        int itemId = item.field("id").asInt();
                        if (m_control.HasItem(itemId))
                        {
                            this.m_control.ReplaceItem(itemId, yayItem, bitmap);
                        }
                        else
                        {
                            this.m_control.AppendItem(yayItem, bitmap);
                        }
                        
                        imageIds.Add((uint)item.field("imageId").asInt());
                    }
                    
                    if (!selection.isNull && !selection.isUnset)
                    {
                        this.m_control.SelectItemNoEvent(this.m_control.FindItem(selection.asInt()));
                    }
                    
                    if (this.m_control.SelectedItem == null)
                    {
                        this.m_control.SelectFirstItemNoEvent();
                    }

                    this._prefetch_ids.AddRange(imageIds);
                    if (this.m_bgImgOp == null)
                    {
                        this.m_bgImgOp = this.m_control.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new System.Action(() => PrefetchImages(this._prefetch_ids)));
                    }
                    break;
                }
                // Only "Tiled" and "Carousel" are recognized; any other mode leaves the view
                // unchanged.
                case "setViewMode":
                    string mode = op.field("mode").asString();
                    if (mode == "Tiled")
                    {
                        this.m_control.SetTileMode();
                    }
                    else if (mode == "Carousel")
                    {
                        this.m_control.SetCarouselMode();
                    }
                    break;
                case "selectItem":
                    BloombergLP.BDE.bcemAggregate id = op.field("id");
                    this.m_control.SelectItemNoEvent(this.m_control.FindItem(id.asInt()));
                    break;
                case "removeItems":
                    BloombergLP.BDE.bcemAggregate ids = op.field("ids");
                    for (var i = 0; i < ids.length; ++i)
                    {
                        this.m_control.RemoveItem(ids[i].asInt());
                    }
                    break;
                // Only ShowTitles is handled. Its value is text parsed by Boolean.Parse, which
                // ignores case and surrounding whitespace; a value that does not parse is dropped
                // and the setting keeps its old value.
                case "setProperty":
                    BloombergLP.BDE.bcemAggregate property = op.field("property");
                    BloombergLP.BDE.bcemAggregate value = op.field("value");
                    switch (property.asString())
                    {
                        case "ShowTitles":
                            try
                            {
                                this.m_control.ShowTitles = Boolean.Parse(value.asString());
                            }
                            catch (Exception)
                            {
                            }
                            break;
                    }
                    break;
                // The ids are copied into a list presized to their count and handed to the control
                // as the new order.
                case "setOrdering":
                    BloombergLP.BDE.bcemAggregate idPermutation = op.field("idPermutation");
                    var permutedIds = new List<Int32>(idPermutation.length);
                    for (var i = 0; i < idPermutation.length; ++i)
                    {
                        permutedIds.Add(idPermutation[i].asInt());
                    }
                    this.m_control.PermuteItems(permutedIds);
                    break;
            }
        }

        /// <summary>
        /// Takes ids from the front of imageIds, the list later addItems calls also append to. A
        /// cached id or 0 costs only a check; the first id that needs fetching starts one request,
        /// reschedules the pass unless the cap is reached, and returns, so each call starts at most
        /// one request.
        /// </summary>
        private void PrefetchImages(List<uint> imageIds)
        {
            var checks = 0;
            while (imageIds.Count > 0)
            {
                // After MAX_PREFETCH_CHECKS ids the rest of the list goes to a fresh idle-priority
                // call.
                if (checks >= MAX_PREFETCH_CHECKS)
                {
                    this.m_bgImgOp = m_control.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new System.Action(() => PrefetchImages(imageIds)));
                    return;
                }
                ++checks;

                uint imageId = imageIds[0];
                // Removed before the request, so each id is tried once even if the request throws.
                imageIds.RemoveAt(0);
                      
                string cachedPath = this.GetCachedPath(imageId);
                // For example, with ids [0, 7] and 7 not cached, 0 is used up as a check and 7
                // triggers a request.
                if (String.IsNullOrEmpty(cachedPath) && imageId != 0)
                {
                    try
                    {
                        this._outstanding_requests.Add(imageId);
                        // The completion callback may run off the UI thread, so its work is
                        // marshalled back to the dispatcher. It only removes the id from the
                        // outstanding set, and restarts prefetching only when the set was full,
                        // which resumes a run that stopped at the cap below.
                        Bloomberg.SmartClient.ClientServices.ImageSource.GetImageById(imageId, imageId, (uint unused1, object unused2, Bloomberg.SmartClient.ClientServices.GetImageByIdResult result) => this.m_control.Dispatcher.BeginInvoke(new System.Action(() => {
                            // Count is read before this id is removed, so the restart comes from
                            // the completion that brings the set down from the cap.
                            if (this._outstanding_requests.Count >= MAX_OUTSTANDING_REQUESTS)
                            {
                                this._outstanding_requests.Remove(imageId);
                                this.m_bgImgOp = m_control.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new System.Action(() => PrefetchImages(imageIds)));
                                return;
                            }
                            this._outstanding_requests.Remove(imageId);
                        })));
                    }
                    catch (Exception)
                    {
                        // The request did not start, so it is not outstanding.
                        this._outstanding_requests.Remove(imageId);
                    }
                    
                    if (this._outstanding_requests.Count < MAX_OUTSTANDING_REQUESTS)
                    {
                        this.m_bgImgOp = m_control.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new System.Action(() => PrefetchImages(imageIds)));
                    }
                    else
                    {
                        // No call is scheduled, yet m_bgImgOp still refers to this finished
                        // operation, so addItems and updateItems keep adding ids without starting
                        // a second pass until a completion above resumes it.
                        System.Diagnostics.Trace.WriteLine("Waiting for outstanding requests to finish");
                    }
                    return;
                }
            }

            // Reached only when the list is empty; clearing the field lets the next addItems or
            // updateItems start a new pass.
            this.m_bgImgOp = null;
        }
        
        /// <summary>
        /// Builds a control item from the message's id, title and description and chooses its first
        /// image: the not-available image for image id 0, else the loading image. For a real image
        /// it attaches two handlers, each removing itself when it fires.
        /// </summary>
        private ACatalogItem MakeYayItem(bcemAggregate item, out System.Windows.Media.ImageSource initialImage)
        {
            ACatalogItem yayItem = this.m_control.MakeItem(item.field("id").asInt());
            yayItem.Title = item.field("title").asString();
            yayItem.Description = item.field("description").asString();
            
            uint imageId = (uint)item.field("imageId").asInt();
            if (imageId == 0)
            {
                initialImage = this.m_notAvailImage;
            }
            else
            {
                initialImage = this.m_loadingBackImage;
                
                EventHandler ensureImageHandler = null;
                EventHandler ensureImageFastHandler = null;
                
                // Detaches itself first, so it runs at most once per item; if the file is not
                // cached it does nothing more and leaves the slow handler to queue the item.
                ensureImageFastHandler = (object sender, EventArgs args) =>
                {
                    ACatalogItem i = sender as ACatalogItem;
                    i.OnEnsureImageFast -= ensureImageFastHandler;
                    
                    // check the cache, and if the image exists, load it eagerly and remove
                    // the slow handler
                    string cachedPath = this.GetCachedPath(imageId);
                    if (!String.IsNullOrEmpty(cachedPath))
                    {
                        i.OnEnsureImage -= ensureImageHandler;
                        this._queuedImages[i.Id] = imageId;
                        // Only the entry that makes the dictionary non-empty schedules
                        // LoadQueuedImages; later entries join that pending run, so three items
                        // queued before it runs are handled by one call.
                        if (this._queuedImages.Count == 1)
                        {
                            this.m_control.Dispatcher.BeginInvoke(
                                    System.Windows.Threading.DispatcherPriority.Background,
                                    new System.Action(this.LoadQueuedImages));
                        }
                    }
                };
                
                // Queues the item whatever the cache holds and detaches both handlers, so these
                // handlers queue an item at most once.
                ensureImageHandler = (object sender, EventArgs args) =>
                {
                    ACatalogItem i = sender as ACatalogItem;
                    i.OnEnsureImage -= ensureImageHandler;
                    i.OnEnsureImageFast -= ensureImageFastHandler;
                    this._queuedImages[i.Id] = imageId;
                    if (this._queuedImages.Count == 1)
                    {
                        this.m_control.Dispatcher.BeginInvoke(
                            System.Windows.Threading.DispatcherPriority.Background,
                            new System.Action(this.LoadQueuedImages));
                    }
                };

                yayItem.OnEnsureImage += ensureImageHandler;
                yayItem.OnEnsureImageFast += ensureImageFastHandler;
            }
            
            return yayItem;
        }

        /// <summary>
        /// Looks for img_ID.blp under Bloomberg\temp in the user's temp folder, so id 42 maps to
        /// img_42.blp there; returns the full path if the file exists, else null.
        /// </summary>
        private string GetCachedPath(uint imageId)
        {
            string tempPath = Path.Combine(Path.GetTempPath(), @"Bloomberg\temp\img_" + imageId + ".blp");
            if (File.Exists(tempPath))
            {
                return tempPath;
            }

            return null;
        }
        
        /// <summary>
        /// Drains _queuedImages in two passes: it first loads each cached image, then requests the
        /// rest from ImageSource. Items no longer found in the control, or disposed, are skipped in
        /// both passes.
        /// </summary>
        private void LoadQueuedImages()
        {
            var notCachedCount = 0;
            var cachedCount = 0;
            Dictionary<int, uint> notCached = null;
        
            // read from the cache
            foreach (var kv in this._queuedImages)
            {
                int itemId = kv.Key;
                uint imageId = kv.Value;
                ACatalogItem item = this.m_control.FindItem(itemId);
                if (item == null || item.IsDisposed)
                {
                    continue;
                }
                
                string cachedPath = GetCachedPath(imageId);
                if (!String.IsNullOrEmpty(cachedPath))
                {
                    this.OnGotImagePath(itemId, cachedPath);
                    
                    ++cachedCount;
                }
                else
                {
                    // Created only on the first miss, so a fully cached batch allocates nothing
                    // and skips the request loop.
                    if (notCached == null)
                    {
                        notCached = new Dictionary<int, uint>();
                    }
                    notCached[itemId] = imageId;
                    ++notCachedCount;
                }
            }
            
            System.Diagnostics.Trace.WriteLine(String.Format("Requesting {0} images, {1} already cached", notCachedCount, cachedCount));
            // Cleared before requests go out, so an item queued after this point makes the
            // dictionary non-empty again and schedules a new run.
            this._queuedImages.Clear();
            
            if (notCached != null)
            {
                // request from the data server
                foreach (var kv in notCached)
                {
                    int id = kv.Key;
                    uint imageId = kv.Value;
                    var item = this.m_control.FindItem(id);
                    if (item == null || item.IsDisposed)
                    {
                        continue;
                    }

                    Bloomberg.SmartClient.ClientServices.ImageSource.GetImageById(imageId, id, (unused1, unused2, result) => OnGetImageByIdResult(result, id, imageId));
                }
            }
        }

        /// <summary>
        /// Loads the file into a new bitmap and sets it on the item; any exception is traced and
        /// the item gets the not-available image instead.
        /// </summary>
        private void OnGotImagePath(int id, string path)
        {
            try
            {
                BitmapImage newImage = new BitmapImage();
                newImage.BeginInit();
                newImage.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                // With BitmapCacheOption.None no in-memory copy is kept, so the image is read from
                // the file when it is needed.
                newImage.CacheOption = BitmapCacheOption.None;
                newImage.UriSource = new Uri(path);
                newImage.EndInit();
                m_control.SetItemImage(id, newImage);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message + "\r\n" + ex.StackTrace);
                m_control.SetItemImage(id, m_notAvailImage);
            }
        }
        
        /// <summary>
        /// Runs its work on the dispatcher, skips items removed or disposed meanwhile, shows the
        /// not-available image when the request did not complete, and otherwise loads the returned
        /// path.
        /// </summary>
        private void OnGetImageByIdResult(GetImageByIdResult result, int id, uint imageId)
        {
            this.m_control.Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    ACatalogItem item = this.m_control.FindItem(id);
                    if (item == null || item.IsDisposed)
                    {
                        return;
                    }
                    
                    if (!result.IsCompleted)
                    {
                        System.Diagnostics.Trace.WriteLine("***ERROR **** COULD NOT GET IMAGE ID: " + imageId +
                                                            ", ErrorMsg = '" + result.ErrorMessage + "'");
                        this.m_control.SetItemImage(id, m_notAvailImage);
                        return;
                    }

                    this.OnGotImagePath(id, result.ImagePath);
                }));
        }
    }
}
