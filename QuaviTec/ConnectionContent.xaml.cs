/*
 * Shows a popup with a status message, a progress bar and a cancel button for a connection
 * operation, which the caller ends through the token source it passes in. The setters post their
 * updates to the main thread and target the static App.connectionContent instead of this, so they
 * do nothing once that field is null. CloseContent closes the popup after a delay with a one-shot
 * timer, and the cancel button stops that timer before closing.
 */
using CommunityToolkit.Maui.Views;
using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace QuaviTec;

public partial class ConnectionContent : Popup
{
	/// <summary>
	/// Shared with the caller, which observes the cancellation signalled here.
	/// </summary>
	CancellationTokenSource cts;
	IDispatcherTimer TimerForCloseWindow;

	public ConnectionContent(string Message, CancellationTokenSource cts_in)
	{
		this.cts = cts_in;
		InitializeComponent();
		MessageLabel.Text = Message;
	}

	private async void OnCancelButtonClicked(Object sender, System.EventArgs e)
	{
		if (TimerForCloseWindow != null)
		{
			TimerForCloseWindow.Stop();
		}
		cts.Cancel();

		await App.connectionContent.CloseAsync(cts.Token);
		App.connectionContent = null;
	}

	public void CloseContent(int TimeInMs)
	{
		TimerForCloseWindow = Application.Current.Dispatcher.CreateTimer();
		TimerForCloseWindow.Interval = TimeSpan.FromMilliseconds(TimeInMs);
		TimerForCloseWindow.Tick += TimerForCloseWindow_Tick;
		TimerForCloseWindow.IsRepeating = false;
		TimerForCloseWindow.Start();
	}

	private void TimerForCloseWindow_Tick(object sender, EventArgs e)
	{
		TimerForCloseWindow.Stop();
		TimerForCloseWindow.Tick -= TimerForCloseWindow_Tick;
		// Clearing the field makes a later cancel click skip stopping this finished timer.
		TimerForCloseWindow = null;

		MainThread.BeginInvokeOnMainThread(() =>
		{
			if (App.connectionContent != null)
			{
				App.connectionContent.CloseAsync();
				App.connectionContent = null;
			}
		});
	}

	public async void SetMessage(string Message)
	{
		await MainThread.InvokeOnMainThreadAsync(() =>
		{
			if (App.connectionContent != null)
			{
				App.connectionContent.MessageLabel.Text = Message;
			}
		});
		Thread.Sleep(1);
	}

	public void SetWindowSize(int width, int Height)
	{
		this.Dispatcher.Dispatch(() => { this.Size = new Microsoft.Maui.Graphics.Size(width, Height); });
	}

	public void SetProgress(double progress)
	{
		MainThread.BeginInvokeOnMainThread(() =>
		{
			if (App.connectionContent != null)
			{
				// Progress arrives as a percentage; 50 becomes 0.5 on the bar.
				App.connectionContent.Progressbar.Progress = progress / 100;
			}
		});
	}

	public void SetButtonText(string Message)
	{
		MainThread.BeginInvokeOnMainThread(() =>
		{
			if (App.connectionContent != null)
			{
				App.connectionContent.CancelButton.Text = Message;
			}
		});
	}
}
