// Stand-in for the host program's managed library TeltaTro.Wms: the client keeps the map definition file it serves.
using System.IO;

namespace TeltaTro.Wms
{
	public class WmsClient
	{
		public WmsClient(FileInfo mapDefinitionFile)
		{
			MapDefinitionFile = mapDefinitionFile;
		}

		public FileInfo MapDefinitionFile { get; }
	}
}
