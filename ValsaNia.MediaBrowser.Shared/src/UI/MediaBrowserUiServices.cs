/*
 * Abstract platform hooks that the shared media browser view models call to decode, pick and
 * invert images, build brushes, commands and timers, which keeps platform UI types out of the
 * shared code.
 */
using System;
using System.Windows.Input;
using ValsaNia.Contracts.Presentation;

namespace ValsaNia.Features.MediaBrowser.UI
{
	internal abstract class MediaBrowserUiServices<TImage, TBrush>
		where TImage : class
		where TBrush : class
	{
		public abstract TImage? DecodeImage(ImageData image);

		public abstract TImage GetFileIcon(string path, bool isDirectory, bool isDrive = false, bool usePathIcon = false);

		public abstract TImage InvertImage(TImage image);

		public abstract TBrush GetImageBackground(TImage image);

		public abstract TBrush CreateBrush(byte red, byte green, byte blue);

		public abstract ICommand CreateCommand(Action<object?> execute, Func<object?, bool>? canExecute = null);

		public abstract void InvalidateCommands();

		public abstract IMediaBrowserTimer CreateTimer(TimeSpan interval, Action tick);

		/// <summary>
		/// Hands this instance to each new device view model; a subclass can override this to
		/// construct the device differently.
		/// </summary>
		public virtual BrowsingSessionDeviceViewModel<TImage, TBrush> CreateDevice() => new(this);
	}
}
