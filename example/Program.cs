// The host's part for one WMS layer: an instance info block, its map definition and its event receiver.
using System;

// Exactly one argument, the map definition file, is accepted; any other count prints usage and
// exits with status 1.
if (args.Length != 1)
{
	Console.Error.WriteLine("usage: dotnet run --project example -- FILE");
	return 1;
}

unsafe
{
	// The block is raw memory from Module1 and its fields are created in place; the map definition
	// comes first because the receiver wrapper is built from its address.
	var info = (WMSImageInfoImpl.WMSInstanceInfo *)Module1.@new((ulong)sizeof(WMSImageInfoImpl.WMSInstanceInfo));
	fixed (char *name = args[0])
	{
		Module1.CreateMapDefinition(&info->mapDefinition, name);
	}
	Module1.CreateWmsReceiverWrapper(&info->receiverWrapper, &info->mapDefinition, null);
	Module1.SetNeedNewImage(&info->receiverWrapper, true);

	Console.WriteLine(Module1.GetWmsClient((WmsClientHandle *)&info->mapDefinition).MapDefinitionFile.Name);
	Console.WriteLine($"NeedNewImage: {Module1.GetNeedNewImage(&info->receiverWrapper)}");
	Console.WriteLine($"NeedNewCSys: {Module1.GetNeedNewCSys(&info->receiverWrapper)}");
	Console.WriteLine($"NeedNewBounds: {Module1.GetNeedNewBounds(&info->receiverWrapper)}");
	Module1.DestroyWmsInstanceInfo(info, 1);
}
return 0;
