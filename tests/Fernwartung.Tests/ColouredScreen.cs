/*
 * Fills the primary screen with one colour so screen-capture tests know what to expect. The form
 * runs its own message loop on a background thread and is reached through Invoke. Tests in the
 * assembly run one at a time, since they share the screen.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Fernwartung.Tests
{
	/// <summary>
	/// A borderless form over the whole primary screen (Xvfb here), in one colour
	/// </summary>
	sealed class ColouredScreen : IDisposable
	{
		public static readonly Rectangle Bounds = Screen.PrimaryScreen.Bounds;
		Form form;

		public ColouredScreen(Color colour)
		{
			var shown = new ManualResetEventSlim();
			new Thread(() => {
				form = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = Bounds, BackColor = colour };
				form.Shown += (s, e) => shown.Set();
				Application.Run(form);
			}) { IsBackground = true }.Start();
			shown.Wait(TimeSpan.FromSeconds(10));
			Thread.Sleep(500); // painted
		}

		public void SetColour(Color colour)
		{
			// Refresh repaints at once, so the next capture sees the new colour.
			form.Invoke((Action)(() => { form.BackColor = colour; form.Refresh(); }));
		}

		public void Dispose()
		{
			form.Invoke((Action)form.Close);
		}
	}
}
