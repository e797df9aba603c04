/*
 * Sits between services and the main window. It records the window once TriggerLoadedEvent
 * supplies it, brings that window to the foreground on request, and holds the footer component
 * list and the secondary mode list. Footer changes run through the application dispatcher, so the
 * observable collection is changed only on the UI thread. Secondary modes are guarded by a lock
 * and handed out as a copied array. Show does nothing until a window has been supplied.
 */
using ValsaNia.Contracts.Features.ApplicationFeatures;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using SystemApplication = System.Windows.Application;

namespace ValsaNia.Features.ApplicationFeatures.Services;

internal class MainWindowStub : IMainWindowStub
{
	private MainWindow _mainWindow;

	[System.Runtime.InteropServices.DllImport("user32.dll")]
	private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

	internal ObservableCollection<FooterComponentEntry> FooterComponents { get; } = [];

	internal void TriggerLoadedEvent(MainWindow mainWindow)
	{
		// Calls with the same window are ignored, so Loaded fires once for each window instance.
		if (_mainWindow == mainWindow)
		{
			return;
		}

		_mainWindow = mainWindow;
		Loaded?.Invoke(mainWindow);
	}

	public event MainWindowEvent Loaded;
	public event EventHandler SecondaryModesChanged;

	public void Show()
	{
		if (_mainWindow is MainWindow window)
		{
			var hwnd = new WindowInteropHelper(window).Handle;

			ShowWindow(hwnd, 9);
			ShowWindow(hwnd, 5);

			if (window.WindowState == WindowState.Minimized)
			{
				window.WindowState = WindowState.Normal;
			}

			window.Activate();
			window.Show();

			// Turning Topmost on and then off lifts the window above the others without leaving it
			// pinned on top.
			window.Topmost = true;
			window.Topmost = false;
			window.Focus();
		}
	}

	public void AddFooterComponent(UserControl footerComponent, int weight)
	{
		SystemApplication.Current.Dispatcher.Invoke(() =>
		{
			var entry = new FooterComponentEntry(footerComponent, weight);
			// Counts the leading entries whose weight is less than or equal to the new one, so the
			// list stays sorted by weight and equal weights keep insertion order; e.g. weights 1,
			// 3, 3, 5 and a new 3 give index 3.
			var insertIndex = FooterComponents.TakeWhile(e => e.Weight <= weight).Count();

			FooterComponents.Insert(insertIndex, entry);
		});
	}

	public void RemoveFooterComponent(UserControl footerComponent)
	{
		SystemApplication.Current.Dispatcher.Invoke(() =>
		{
			var existing = FooterComponents.FirstOrDefault(e => e.Control == footerComponent);
			if (existing != null)
			{
				FooterComponents.Remove(existing);
			}
		});
	}

	private readonly List<ISecondaryApplicationMode> _secondaryModes = [];

	public void AddSecondaryMode(ISecondaryApplicationMode secondaryMode)
	{
		lock (_secondaryModes)
		{
			_secondaryModes.Add(secondaryMode);
		}

		// The event is raised after the lock is released.
		SecondaryModesChanged?.Invoke(this, EventArgs.Empty);
	}

	public void RemoveSecondaryMode(ISecondaryApplicationMode secondaryMode)
	{
		lock (_secondaryModes)
		{
			_secondaryModes.Remove(secondaryMode);
		}

		// It fires even when the mode was not in the list, because List.Remove returning false is
		// not checked.
		SecondaryModesChanged?.Invoke(this, EventArgs.Empty);
	}

	public ISecondaryApplicationMode[] GetSecondaryModes()
	{
		lock (_secondaryModes)
		{
			// A copy is returned so callers can enumerate it without holding the lock.
			return [.. _secondaryModes];
		}
	}
}
