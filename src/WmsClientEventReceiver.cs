/*
 * Holds three independent flags for one layer, each read by a parameterless NeedNew method and
 * written by its bool overload. The flags start false and change only through those setters, while
 * the client and event sink are stored once at construction and are readonly afterwards.
 */
using TeltaTro.CoreTypes;
using TeltaTro.Wms;

namespace Ixbemex
{
	// Receives a WMS client's events for one layer and remembers what the layer must fetch anew.
	internal class WmsClientEventReceiver
	{
		private readonly WmsClient client;

		private readonly unsafe MIWMSEventSink *sink;

		private bool needNewImage;

		private bool needNewCSys;

		private bool needNewBounds;

		internal unsafe WmsClientEventReceiver(WmsClient client, MIWMSEventSink *sink)
		{
			this.client = client;
			this.sink = sink;
		}

		internal bool NeedNewImage()
		{
			return needNewImage;
		}

		internal void NeedNewImage(bool value)
		{
			needNewImage = value;
		}

		internal bool NeedNewCSys()
		{
			return needNewCSys;
		}

		internal void NeedNewCSys(bool value)
		{
			needNewCSys = value;
		}

		internal bool NeedNewBounds()
		{
			return needNewBounds;
		}

		internal void NeedNewBounds(bool value)
		{
			needNewBounds = value;
		}
	}
}
