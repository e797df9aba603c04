/*
 * Registers the Tidal component under the same id the component uses, marked as local software and
 * as an online music service, with a logo read from an embedded PNG.
 */
using System.IO;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Presentation;

namespace ValsaNia.TidalPlugin.Features.Tidal.AudioComponent;

internal class TidalAudioComponentRegistration : AudioComponentRegistration
{
	public TidalAudioComponentRegistration(TidalFeature tidalFeature)
		: base("ValsaNia.TidalPlugin.Features.Tidal", tidalFeature, "Tidal", "Tidal Music Service", "Tidal", CreateIcon(), new AudioComponentType[1] { AudioComponentType.MusicPlayer }, "Tidal")
	{
		base.IsLocalSoftware = true;
		base.IsOnlineMusicService = true;
	}

	private static ImageData CreateIcon()
	{
		using Stream stream = typeof(TidalAudioComponentRegistration).Assembly.GetManifestResourceStream("ValsaNia.Tidal.Shared.Resources.tidal-logo-white.png")!;
		using MemoryStream memoryStream = new MemoryStream();
		stream.CopyTo(memoryStream);
		// The whole PNG is copied into memory, and its bytes are passed to ImageData as Base64
		// text.
		return new ImageData(Convert.ToBase64String(memoryStream.ToArray()));
	}
}
