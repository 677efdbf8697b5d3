using System;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using XmlSigner.Properties;

namespace XmlSigner
{
	/// <summary>
	/// Класс контекста окружения приложения
	/// </summary>
	public class CustomApplicationContext : ApplicationContext
	{
		/// <summary>
		/// Доступ к текущему контексту окружения
		/// </summary>
		public static CustomApplicationContext Current { get; private set; }

		/// <summary>
		/// Доступ к контексту синхронизации.
		/// </summary>
		public static SynchronizationContext SyncContext { get; private set; }

		/// <summary>
		/// Наименование и версия приложения
		/// </summary>
		public static string NameAndVersion { get; } = "XmlSigner " + Assembly.GetExecutingAssembly().GetName().Version.ToString(4);

		/// <summary>
		/// Конструктор контекста окружения приложения
		/// </summary>
		public CustomApplicationContext()
		{
			// Current always refers to the most recently constructed context.
			Current = this;
			InitializeContext();
			// Read after InitializeContext because creating the ContextMenuStrip, a WinForms
			// control, installs the WinForms synchronization context on this thread. Reading it
			// earlier may give null.
			SyncContext = SynchronizationContext.Current;
		}

		/// <summary>
		/// Выдача всплывающего оповещения
		/// </summary>
		/// <param name="message">Текст оповещения</param>
		public void Notify(string message)
		{
			notifyIcon.ShowBalloonTip(timeout: 5000, NameAndVersion, message, ToolTipIcon.Info);
		}

		/// <summary>
		/// Обертка для вызова формы выбора сертификата
		/// </summary>
		/// <param name="state"></param>
		public void ShowCertificateForm(object state)
		{
			// The object-state signature matches SendOrPostCallback, so this can be posted to the
			// UI thread through SyncContext. State must be a CertificateFormInvocationContext or
			// the cast throws.
			var context = (CertificateFormInvocationContext)state;

			var form = new CertificateBackgroundForm
			{
				XmlToShow = context.Data
			};

			// Certificate is left unchanged unless the user confirms with OK.
			if (form.ShowDialog() == DialogResult.OK)
			{
				context.Certificate = form.Certificate;
			}
		}

		/// <summary>
		/// Создание контекстного меню
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void ContextMenuStrip_Opening(object sender, CancelEventArgs e)
		{
			// A ContextMenuStrip cancels opening while it has no items. Clearing Cancel lets the
			// first opening go ahead and fill the menu.
			e.Cancel = false;

			//Создавать пункты контекстного меню, только когда их еще нет
			if (notifyIcon.ContextMenuStrip.Items.Count != 0)
				return;

			var title = new ToolStripMenuItem(NameAndVersion);
			notifyIcon.ContextMenuStrip.Items.Add(title);

			var exitMenuItem = new ToolStripMenuItem(
				Resources.CustomApplicationContext_ContextMenuStrip_Opening_Konec
			, null
			, (o, args) => { Application.Exit(); });


			notifyIcon.ContextMenuStrip.Items.Add(exitMenuItem);
		}

		/// <summary>
		/// Обработка мыши при клике на значок
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void notifyIcon_MouseUp(object sender, MouseEventArgs e)
		{
			if (e.Button != MouseButtons.Left)
				return;

			// A left click opens the same menu as a right click by calling NotifyIcon's non-public
			// ShowContextMenu. If that method is not found, the ?. makes the click do nothing.
			typeof(NotifyIcon)
				.GetMethod("ShowContextMenu", BindingFlags.Instance | BindingFlags.NonPublic)
				?.Invoke(notifyIcon, null);
		}

		/// <summary>
		/// Первичная инициализация
		/// </summary>
		private void InitializeContext()
		{
			components = new Container();

			notifyIcon = new NotifyIcon(components)
			{
				ContextMenuStrip = new ContextMenuStrip(),
				Icon = new Icon(Resources.signatureIcon, SystemInformation.SmallIconSize),
				Visible = true
			};

			notifyIcon.ContextMenuStrip.Opening += ContextMenuStrip_Opening;
			notifyIcon.MouseUp += notifyIcon_MouseUp;
		}

		/// <summary>
		/// Освобождение ресурсов
		/// </summary>
		/// <param name="disposing"></param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				// Disposing the container also disposes the NotifyIcon it owns, which removes the
				// icon from the tray.
				components.Dispose();
			}
		}

		private IContainer components;
		private NotifyIcon notifyIcon;
	}
}
