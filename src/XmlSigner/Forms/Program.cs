using System;
using System.Runtime;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using log4net;
using XmlSigner.Core;
using XmlSigner.Properties;

namespace XmlSigner
{
	internal static class Program
	{
		private static readonly Regex reDiscoverPort = new Regex("^xmlsigner:\\/\\/discoverPort(?:\\/)?\\?randomId=(.*)$",
			(RegexOptions.IgnoreCase | RegexOptions.Compiled));

		private static ApplicationContext context;

		/// <summary>
		/// WinForms needs a single-threaded apartment on the UI thread.
		/// </summary>
		[STAThread]
		private static void Main()
		{
			var logging = LogManager.GetLogger(typeof(Program));

			try
			{
				Application.EnableVisualStyles();
				Application.SetCompatibleTextRenderingDefault(false);

				// Exits before any window or tray icon is created.
				if (Configuration.ConfigurationError)
					return;

				// Разбор аргументов командной строки (но не саму первую строку - имя файла)
				var args = Environment.GetCommandLineArgs();
				var fPortRegistration = false;
				int port;

				// Starts at 1 to skip the executable path. Every matching argument is registered,
				// not just the first.
				for (var i = 1; i < args.Length; i++)
				{
					var matchDiscoverPort = reDiscoverPort.Match(args[i]);
					if (matchDiscoverPort.Success)
					{
						// Обработка регистрации ожидающего запроса на получение порта
						if (!PortManager.ProcessPortRegistration(matchDiscoverPort.Groups[1].Value))
						{
							// A failed registration ends this process without any message.
							return;
						}
						fPortRegistration = true;   // Вторая копия должна погашена без вопросов
					}
				}

				// Если не второй экземпляр на порт-регистрацию, то после разбора аргументов можно проверить, если ли уже запущенные
				// экземпляры приложения
				if (!fPortRegistration)
				{
					// The running-instance warning appears only when EnsureHost1235Running fails
					// and AlreadyRunning reports true.
					if (!PortManager.EnsureHost1235Running())
					{
						if (PortManager.AlreadyRunning())
						{
							MessageBox.Show(Resources.Program_Main_Application_already_running,
								Resources.Program_Main_XmlSigner___error,
								MessageBoxButtons.OK,
								MessageBoxIcon.Warning);
							return;
						}
					}
				}

				// Если это окно не будет первым, то запустить второй экземпляр и прочитать порт, на котором запущена работа
				if (!PortManager.IamPort1235Session)
				{
					// Запуск второго экземпляра приложения
					if (!PortManager.StartNewLocalInstance(out port))
					{
						MessageBox.Show(Resources.Program_Main_XmlSigner_no_free_port,
							Resources.Program_Main_XmlSigner___error,
							MessageBoxButtons.OK,
							MessageBoxIcon.Error);
						return;
					}
				}
				else
				{
					port = PortManager.PORT_1235;
				}

				context = new CustomApplicationContext();

				((CustomApplicationContext)context).Notify(
					$"{Resources.CustomApplicationContext_Notify_Application_started} - {port}");

				Application.Run(context);
				// Runs only after the message loop ends normally. An exception skips it.
				PortManager.Close();
			}
			catch (Exception ex)
			{
				var exceptionMessages = new StringBuilder();
				var exCurrent = ex;

				// Collects messages from the outermost to the innermost exception. For "A"
				// wrapping "B" the text is A, two blank lines, B, two blank lines, then the
				// termination notice.
				while (exCurrent != null)
				{
					exceptionMessages.AppendLine(exCurrent.Message);
					exceptionMessages.AppendLine();

					exCurrent = exCurrent.InnerException;
					if (exCurrent != null)
					{
						exceptionMessages.AppendLine();
					}
				}

				exceptionMessages.AppendLine();
				exceptionMessages.AppendLine(Resources.Program_Main_Application_Will_Be_Terminated);
				MessageBox.Show(exceptionMessages.ToString(),
					Resources.Program_Main_XmlSigner___error,
					MessageBoxButtons.OK,
					MessageBoxIcon.Error);
				// The same text is logged with the full exception once the user closes the message
				// box.
				logging.Fatal(exceptionMessages.ToString(), ex);
			}
		}
	}
}
