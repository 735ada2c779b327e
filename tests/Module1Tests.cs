/*
 * Exercises Module1 through raw pointers: tokenizing, host memory, image fields, error reports and
 * the lifetime of handle blocks. Handle blocks are checked by reading their 8 bytes as a long,
 * which must be zero after a release or destroy. The libc calls let tests see how much an
 * allocation really kept and capture what is written to file descriptor 2.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using TeltaTro.CoreTypes;
using TeltaTro.Wms;
using Xunit;

public unsafe class Module1Tests
{
	[DllImport("libc.so.6")]
	private static extern int dup(int fd);

	[DllImport("libc.so.6")]
	private static extern int dup2(int fd, int fd2);

	[DllImport("libc.so.6")]
	private static extern int close(int fd);

	[DllImport("libc.so.6")]
	private static extern nuint malloc_usable_size(void *p);

	[Fact]
	public void IsWhitespaceFlagsOnlyTheFiveBlanks()
	{
		// Only tab, newline, carriage return, form feed and space give 1; vertical tab and a
		// letter give 0.
		foreach (char ch in "\t\n\r\f ")
		{
			Assert.Equal((char)1, Module1.IsWhitespace(ch));
		}
		Assert.Equal((char)0, Module1.IsWhitespace('\v'));
		Assert.Equal((char)0, Module1.IsWhitespace('a'));
	}

	[Fact]
	public void ToRadiansConvertsDegrees()
	{
		Assert.Equal(Math.PI / 2, Module1.ToRadians(90), 12);
	}

	[Fact]
	public void NextTokenSplitsAStringAndThenContinuesIt()
	{
		// A char array is not terminated when pinned, so the NUL is added by hand to end the scan;
		// passing null resumes after the previous token, so ",," yields no empty token and the
		// fourth call returns null.
		char[] text = "a, bc,,d\0".ToCharArray();
		fixed (char *s = text, delimiters = ", ")
		{
			Assert.Equal("a", new string(Module1.NextToken(s, delimiters)));
			Assert.Equal("bc", new string(Module1.NextToken(null, delimiters)));
			Assert.Equal("d", new string(Module1.NextToken(null, delimiters)));
			Assert.True(Module1.NextToken(null, delimiters) == null);
		}
	}

	[Fact]
	public void NextTokenFindsNoTokenAmongDelimitersAlone()
	{
		char[] text = ", ,\0".ToCharArray();
		fixed (char *s = text, delimiters = ", ")
		{
			// Text made only of delimiters gives null on the first call rather than an empty
			// token.
			Assert.True(Module1.NextToken(s, delimiters) == null);
		}
	}

	[Fact]
	public void HostMemoryIsAllocatedResizedAndFreed()
	{
		char *chars = null;
		Assert.True(Module1.AllocChars(64, &chars, false, true));
		// With these flags the test expects cleared memory, checked at index 31.
		Assert.Equal('\0', chars[31]);
		// Freeing takes the pointer's address so the caller's pointer can be set to null, as the
		// next assertion checks.
		Module1.FreeChars(&chars);
		Assert.True(chars == null);

		ControlPoint *points = null;
		Assert.True(Module1.AllocControlPoints(16, &points, false, false));
		*(byte *)points = 7;
		// Growing from 16 to 4096 must keep existing content, checked through the byte written
		// before the resize.
		Assert.True(Module1.ReallocControlPoints(4096, &points));
		Assert.Equal(7, *(byte *)points);
		Module1.FreeControlPoints(&points);
		Assert.True(points == null);

		MESH_NODE_TABLE *table = null;
		Assert.True(Module1.GetMemBoundedTable(32, &table, true));
		// A second, larger request on the same pointer must leave a block of at least 1024 usable
		// bytes.
		Assert.True(Module1.GetMemBoundedTable(1024, &table, true));
		Assert.True(malloc_usable_size(table) >= 1024);
		Module1.FreeChars((char **)&table);
	}

	[Fact]
	public void GetMemBoundedShrinksOnlyWhenNotOnlyGrow()
	{
		DPNT *points = null;
		Assert.True(Module1.GetMemBounded(4096, &points, true));
		// With the last argument true a smaller request keeps the 4096-byte block; with false it
		// is shrunk below 4096.
		Assert.True(Module1.GetMemBounded(16, &points, true));
		Assert.True(malloc_usable_size(points) >= 4096);
		Assert.True(Module1.GetMemBounded(16, &points, false));
		Assert.True(malloc_usable_size(points) < 4096);
		Module1.FreeChars((char **)&points);
	}

	[Fact]
	public void ImageInfoGivesBackWhatIsSet()
	{
		ImageInfoImpl info = default;
		Module1.SetBandCount(&info, 3);
		Module1.SetDataType(&info, 5);
		Module1.SetPixelDepth(&info, 24);
		Assert.Equal(3, Module1.GetBandCount(&info));
		Assert.Equal(5, Module1.GetDataType(&info));
		Assert.Equal(24, Module1.GetPixelDepth(&info));
	}

	[Fact]
	public void CreateImageRegistrationInfoGivesAZeroedBlock()
	{
		// Filling a 56-byte block with 0xFF and freeing it means reused memory would carry nonzero
		// bytes, so the zero check below shows the new block is cleared.
		byte *used = (byte *)Module1.@new(56);
		new Span<byte>(used, 56).Fill(0xFF);
		Module1.delete(used, 56);

		byte *info = (byte *)Module1.CreateImageRegistrationInfo();
		// IndexOfAnyExcept returns -1 only when every byte is zero.
		Assert.True(new Span<byte>(info, 56).IndexOfAnyExcept((byte)0) < 0);
		Module1.delete(info, 56);
	}

	[Fact]
	public void ErrorsReachTheHostsReport()
	{
		string line = CaptureStderr(() =>
		{
			fixed (char *first = "first", second = "second", bad = "bad")
			{
				Module1.ReportError(eErrorLevel.eError, null, 12, 34, first, second);
				Module1.Raster_SetError(5, 6, bad);
			}
		});
		// Level 0 is eError, the enum's first member; each call produces one line, and the second
		// carries a single message.
		Assert.Equal("level=0 error=12 resource=34 msg0=first msg1=second\nlevel=0 error=5 resource=6 msg0=bad\n", line);
	}

	[Fact]
	public void IsRectDifferentComparesAllCoordinates()
	{
		DRECT a = new DRECT { x1 = 1, y1 = 2, x2 = 3, y2 = 4 };
		DRECT b = a;
		Assert.False(Module1.IsRectDifferent(&a, &b));
		b.y2 = 5;
		// Changing only y2 flips the result, so the last coordinate is compared too.
		Assert.True(Module1.IsRectDifferent(&a, &b));
	}

	[Fact]
	public void MapDefinitionHoldsItsClientUntilReleased()
	{
		WMSMapDefinition definition;
		WMSMapDefinition copy;
		fixed (char *name = "maps/layer.xml")
		{
			Module1.CreateMapDefinition(&definition, name);
		}
		WmsClient client = Module1.GetWmsClient((WmsClientHandle *)&definition);
		// FileInfo.Name drops the "maps/" directory and keeps only the file name.
		Assert.Equal("layer.xml", client.MapDefinitionFile.Name);

		Module1.AssignMapDefinition(&copy, &definition);
		// Assigning creates a new handle value that refers to the same client, so releasing the
		// original leaves the copy usable.
		Assert.NotEqual(*(long *)&definition, *(long *)&copy);
		Module1.ReleaseMapDefinition(&definition);
		Assert.Equal(0L, *(long *)&definition);
		Assert.Same(client, Module1.GetWmsClient((WmsClientHandle *)&copy));

		Module1.DestroyMapDefinition(&copy, 0);
		Assert.Equal(0L, *(long *)&copy);
	}

	[Fact]
	public void SecondFreeOfAHandleThrows()
	{
		WMSMapDefinition *definition = (WMSMapDefinition *)Module1.@new(8);
		fixed (char *name = "layer.xml")
		{
			Module1.CreateMapDefinition(definition, name);
		}
		Module1.ReleaseMapDefinition(definition);
		// Release zeroes the handle, and a second release of the same block is expected to throw
		// InvalidOperationException; the block is still freed afterwards.
		Assert.Throws<InvalidOperationException>(() => Module1.ReleaseMapDefinition(definition));
		Module1.delete(definition, 8);
	}

	[Fact]
	public void ReceiverKeepsThreeIndependentFlags()
	{
		WMSMapDefinition definition;
		WmsClientEventReceiverWrapper wrapper;
		fixed (char *name = "layer.xml")
		{
			Module1.CreateMapDefinition(&definition, name);
		}
		Module1.CreateWmsReceiverWrapper(&wrapper, &definition, null);
		// A new wrapper starts with all three flags false.
		Assert.False(Module1.GetNeedNewImage(&wrapper) || Module1.GetNeedNewCSys(&wrapper) || Module1.GetNeedNewBounds(&wrapper));

		Module1.SetNeedNewImage(&wrapper, true);
		Module1.SetNeedNewBounds(&wrapper, true);
		Module1.SetNeedNewCSys(&wrapper, false);
		// Flags are set and cleared in mixed order to show that each setter touches only its own
		// flag.
		Module1.SetNeedNewImage(&wrapper, false);
		Assert.False(Module1.GetNeedNewImage(&wrapper));
		Assert.False(Module1.GetNeedNewCSys(&wrapper));
		Assert.True(Module1.GetNeedNewBounds(&wrapper));
		Module1.SetNeedNewCSys(&wrapper, true);
		Assert.True(Module1.GetNeedNewCSys(&wrapper));

		ReceiverHandle other;
		// The wrapper's 8 bytes are read as a receiver handle; a second handle to the same
		// receiver is made, and freeing it zeroes only that handle.
		Module1.SetReceiverHandle(&other, Module1.GetReceiver((ReceiverHandle *)&wrapper));
		Assert.Same(Module1.GetReceiver((ReceiverHandle *)&wrapper), Module1.GetReceiver(&other));
		Module1.FreeReceiverHandle(&other);
		Assert.Equal(0L, *(long *)&other);

		Module1.DestroyReceiverWrapper(&wrapper, 0);
		Assert.Equal(0L, *(long *)&wrapper);
		Module1.ReleaseMapDefinition(&definition);
	}

	[Fact]
	public void DestroyWmsInstanceInfoReleasesWhatTheBlockHolds()
	{
		// 592 matches the declared size of WMSInstanceInfo; destroying with 0 zeroes both handles,
		// and the block itself is still freed here.
		var info = (WMSImageInfoImpl.WMSInstanceInfo *)Module1.@new(592);
		fixed (char *name = "layer.xml")
		{
			Module1.CreateMapDefinition(&info->mapDefinition, name);
		}
		Module1.CreateWmsReceiverWrapper(&info->receiverWrapper, &info->mapDefinition, null);

		Module1.DestroyWmsInstanceInfo(info, 0);
		Assert.Equal(0L, *(long *)&info->mapDefinition);
		Assert.Equal(0L, *(long *)&info->receiverWrapper);
		Module1.delete(info, 592);
	}

	[Fact]
	public void EveryChangeIsAccepted()
	{
		// All three arguments null still give true.
		Assert.True(Module1.IsChangeAccepted(null, null, null));
	}

	private static string CaptureStderr(Action action)
	{
		string path = Path.GetTempFileName();
		// Descriptor 2 is saved with dup, pointed at the temp file with dup2 while the action
		// runs, then restored and the saved copy closed.
		int saved = dup(2);
		using (FileStream file = File.Open(path, FileMode.Create))
		{
			dup2((int)file.SafeFileHandle.DangerousGetHandle(), 2);
			action();
			dup2(saved, 2);
			close(saved);
		}
		// The file is read only after the using block has closed the stream.
		string text = File.ReadAllText(path);
		File.Delete(path);
		return text;
	}
}
