/*
 * Backs the main WPF window: it holds the state the window binds to, drives a measuring device
 * over a serial port, and turns captured cycle text into a PDF report. Commands open the port and
 * send short text commands ending in a carriage return. Before each send they swap the
 * SerialReceiver delegate, so incoming data goes to the measure parser, to the cycle capture or
 * nowhere. A cycle capture ends after fifteen seconds without data, through CycleTimer, which then
 * re-enables the controls. Installation data (Creator, Device, Compatibility) is loaded from and
 * saved to JSON files, and the compatibility grid is recomputed into the points and verdicts shown
 * in a separate window. State changes reach the bindings through explicit OnPropertyChanged calls,
 * because the auto-properties raise nothing themselves.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading; // timers
using System.Web.Script.Serialization;


using System.Diagnostics; // Process

using System.Globalization; // string format conversions

using Microsoft.Win32; // file dialogs

using IHM_RMT.Documents;

namespace IHM_RMT.ViewModels
{
	using MigraDoc = MigraDocCore;

	/// <summary>
	/// View model for the main window. Besides its bindable properties it writes straight into
	/// MainWindow (cycle text box, tabs, debug label), so the MainWindow field must be assigned
	/// before any command or receiver that touches those controls runs.
	/// </summary>
	public class MainViewModel : INotifyPropertyChanged
	{
		// Ref to MainWindow
		public MainWindow MainWindow;
		/// <summary>
		/// Created once in the constructor and reused by every ShowHelp call.
		/// </summary>
		private HelpWindow HelpWindow;
		/// <summary>
		/// Built once with this view model passed in; ShowCompat fills XPos, YPos and the text
		/// arrays before each modal display.
		/// </summary>
		private CompatWindow CompatWindow;

		/// <summary>
		/// UI dispatcher handed to the constructor. SerialPort raises DataReceived on a worker
		/// thread, so CycleReceiver marshals through it before touching bound text and the text
		/// box.
		/// </summary>
		private Dispatcher _dispatcher;

		// timers
		private DispatcherTimer PollingTimer;
		/// <summary>
		/// Inactivity timer for a cycle capture. It is started by a successful CYC send and
		/// restarted by each received chunk. Its tick, after 15 s of silence, ends the capture in
		/// dispatcherTimer_Cycle.
		/// </summary>
		private DispatcherTimer CycleTimer;


		/// <summary>
		/// Creator, Device and Compatibility are replaced as whole objects by LoadCreator and by
		/// InitCreator, and their change notifications are raised by hand.
		/// </summary>
		public Creator Creator { get; set; }
		public Device Device { get; set; }
		public Compatibility Compatibility { get; set; }

		// Event de notification
		public event PropertyChangedEventHandler PropertyChanged;

		private void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// Set once in the constructor; nothing raises a change notification for it.
		/// </summary>
		public string ToolVersion { get; set; }


		#region "Boutons"

		// Menu Aide - A propos
		ICommand _showHelp;
		/// <summary>
		/// Each command property below builds its RelayCommand on first read and caches it in the
		/// field just above it. Every one passes a CanExecute that returns true, so no command is
		/// ever disabled through CanExecute.
		/// </summary>
		public ICommand ClickShowHelp
		{
			get
			{
				if (_showHelp == null)
				{
					_showHelp = new RelayCommand(
						param => ShowHelp(param),
						param => true
					);
				}
				return _showHelp;
			}
		}


		// Menu Aide - Compatibilités
		ICommand _showCompat;
		public ICommand ClickShowCompat
		{
			get
			{
				if (_showCompat == null)
				{
					_showCompat = new RelayCommand(
						param => ShowCompat(param),
						param => true
					);
				}
				return _showCompat;
			}
		}



		// Close Window
		ICommand _closeApp;
		public ICommand ClickCloseApp
		{
			get
			{
				if (_closeApp == null)
				{
					_closeApp = new RelayCommand(
						param => CloseApp(param),
						param => true
					);
				}
				return _closeApp;
			}
		}


		// Minimize Window
		ICommand _minimizeApp;
		public ICommand ClickMinimizeApp
		{
			get
			{
				if (_minimizeApp == null)
				{
					_minimizeApp = new RelayCommand(
						param => MinimizeApp(param),
						param => true
					);
				}
				return _minimizeApp;
			}
		}


		// Maximize Window
		ICommand _maximizeApp;
		public ICommand ClickMaximizeApp
		{
			get
			{
				if (_maximizeApp == null)
				{
					_maximizeApp = new RelayCommand(
						param => MaximizeApp(param),
						param => true
					);
				}
				return _maximizeApp;
			}
		}

		// Save last capture
		ICommand _saveCapture;
		/// <summary>
		/// Opens a save dialog with the text filter and, only if the user confirms, passes the
		/// chosen path to ExportCycleText; cancelling writes nothing.
		/// </summary>
		public ICommand ClickSaveCapture
		{
			get
			{
				if (_saveCapture == null)
				{
					_saveCapture = new RelayCommand(
						param => SaveFileDialog(param, TxtExtension, TxtFilter, param2 => ExportCycleText(param2)),
						param => true
					);
				}
				return _saveCapture;
			}
		}

		/// <summary>
		/// Default extension and filter for the capture export; the report uses the PDF pair
		/// further down.
		/// </summary>
		static readonly string TxtExtension = ".txt";
		static readonly string TxtFilter = "Fichiers texte (*.txt)|*.txt|Tous les fichiers(*.*)|*";


		// Commande OPEN
		ICommand _commandOpen;
		/// <summary>
		/// Closes any open port, then opens SelectedCOMPort at SelectedSpeed.
		/// </summary>
		public ICommand ClickCommandOpen
		{
			get
			{
				if (_commandOpen == null)
				{
					_commandOpen = new RelayCommand(
						param => CommandOpen(param),
						param => true
					);
				}
				return _commandOpen;
			}
		}

		// Save Report
		ICommand _buildReport;
		/// <summary>
		/// Same dialog flow as the capture export, but the confirmed path goes to BuildReport,
		/// which writes the PDF and then opens it.
		/// </summary>
		public ICommand ClickBuildReport
		{
			get
			{
				if (_buildReport == null)
				{
					_buildReport = new RelayCommand(
						param => SaveFileDialog(param, PdfExtension, PdfFilter, param2 => BuildReport(param2)),
						param => true
					);
				}
				return _buildReport;
			}
		}

		static readonly string PdfExtension = ".pdf";
		static readonly string PdfFilter = "Fichiers pdf (*.pdf)|*.pdf|Tous les fichiers(*.*)|*";


		// Commande MTS
		ICommand _commandMTS;
		public ICommand ClickCommandMTS
		{
			get
			{
				if (_commandMTS == null)
				{
					_commandMTS = new RelayCommand(
						param => CommandMTS(param),
						param => true
					);
				}
				return _commandMTS;
			}
		}


		// Commande Charger Installation
		ICommand _commandLoadCreator;
		/// <summary>
		/// Load and save use their own dialogs with the .rmt extension instead of the shared dialog
		/// helpers.
		/// </summary>
		public ICommand ClickCommandLoadCreator
		{
			get
			{
				if (_commandLoadCreator == null)
				{
					_commandLoadCreator = new RelayCommand(
						param => LoadCreator(param),
						param => true
					);
				}
				return _commandLoadCreator;
			}
		}


		// Commande Enregistrer Installation
		ICommand _commandSaveCreator;
		public ICommand ClickCommandSaveCreator
		{
			get
			{
				if (_commandSaveCreator == null)
				{
					_commandSaveCreator = new RelayCommand(
						param => SaveCreator(param),
						param => true
					);
				}
				return _commandSaveCreator;
			}
		}


		// Commande FCC
		ICommand _commandFCC;
		public ICommand ClickCommandFCC
		{
			get
			{
				if (_commandFCC == null)
				{
					_commandFCC = new RelayCommand(
						param => CommandFCC(param),
						param => true
					);
				}
				return _commandFCC;
			}
		}


		// Commande OCC
		ICommand _commandOCC;
		public ICommand ClickCommandOCC
		{
			get
			{
				if (_commandOCC == null)
				{
					_commandOCC = new RelayCommand(
						param => CommandOCC(param),
						param => true
					);
				}
				return _commandOCC;
			}
		}


		// Commande ARM
		ICommand _commandARM;
		public ICommand ClickCommandARM
		{
			get
			{
				if (_commandARM == null)
				{
					_commandARM = new RelayCommand(
						param => CommandARM(param),
						param => true
					);
				}
				return _commandARM;
			}
		}


		// Commande CYC
		ICommand _commandCYC;
		/// <summary>
		/// Starts a cycle capture; public so it can also be invoked from outside the command
		/// binding.
		/// </summary>
		public ICommand ClickCommandCYC
		{
			get
			{
				if (_commandCYC == null)
				{
					_commandCYC = new RelayCommand(
						param => CommandCYC(param),
						param => true
					);
				}
				return _commandCYC;
			}
		}


		// Commande Rafraichir Compatibilité
		ICommand _refreshCompat;
		/// <summary>
		/// Recomputes which compatibility cells are editable from the Resistance and Regleur flags;
		/// it does not touch the values themselves.
		/// </summary>
		public ICommand ClickRefreshCompat
		{
			get
			{
				if (_refreshCompat == null)
				{
					_refreshCompat = new RelayCommand(
						param => RefreshCompat(param),
						param => true
					);
				}
				return _refreshCompat;
			}
		}


		// Commande Mettre à jour Compatibilité
		ICommand _updateCompat;
		/// <summary>
		/// Recomputes the derived ratio and resistance cells from the values typed in the grid.
		/// </summary>
		public ICommand ClickUpdateCompat
		{
			get
			{
				if (_updateCompat == null)
				{
					_updateCompat = new RelayCommand(
						param => UpdateCompat(param),
						param => true
					);
				}
				return _updateCompat;
			}
		}

		#endregion



		#region "DateHeureSysteme"

		private string _dateHeureSysteme;

		/// <summary>
		/// Raises a change only when the text actually differs; PollingTimer rewrites it once per
		/// second.
		/// </summary>
		public string DateHeureSysteme
		{
			get
			{
				return _dateHeureSysteme;
			}
			set
			{
				if (value != _dateHeureSysteme)
				{
					_dateHeureSysteme = value;
					this.OnPropertyChanged("DateHeureSysteme");
				}
			}
		}

		#endregion


		#region "Liaison Série"


		/// <summary>
		/// Cleared and refilled in place by RefreshCOMPorts, so a bound list sees the changes
		/// without the collection being replaced.
		/// </summary>
		public ObservableCollection<string> COMPorts { get; set; }
		public string SelectedCOMPort { get; set; }
		/// <summary>
		/// Baud rate, 9600 from the constructor, read by OpenCom each time a port is opened.
		/// </summary>
		public int SelectedSpeed { get; set; }
		/// <summary>
		/// AllowSerial and AllowARM are set by the port and command methods: false/false at start,
		/// true/true after a successful open, false/true after MTS, true/true after ARM,
		/// false/false after CYC, true/true when a cycle ends, false/false after CloseCom.
		/// </summary>
		public bool AllowSerial { get; set; }
		public bool AllowARM { get; set; }
		/// <summary>
		/// Raw text of the last cycle capture, appended chunk by chunk; it is the input of both
		/// ExportCycleText and BuildReport, and CYC empties it.
		/// </summary>
		public string ReceivedCycleText { get; set; }
		/// <summary>
		/// Line buffer for measure replies; it keeps any partial line between chunks until its
		/// carriage return arrives.
		/// </summary>
		public string ReceivedMesureText { get; set; }

		/// <summary>
		/// Keys "S" and "C" are what CommandMTS sends after "MT"; the values are the display
		/// labels.
		/// </summary>
		public Dictionary<string, string> VoltageTypes { get; set; }
		public string SelectedVoltageType { get; set; }

		/// <summary>
		/// Three flags for the phase choice; PhaseFromRadioButtons turns them into 1, 2 or 3.
		/// </summary>
		public bool[] Phases { get; set; }
		/// <summary>
		/// Seven values parsed from one measure line; CommandMTS zeroes them before each request.
		/// </summary>
		public float[] MesuredValues { get; set; }

		/// <summary>
		/// Indexed [column][Idx_ constant]: three columns (first, middle, last) of six cells,
		/// filled by RefreshCompat.
		/// </summary>
		public bool[][] CompatEnabled { get; set; }
		/// <summary>
		/// Point coordinates per column, computed by ShowCompat from resistance and ratio.
		/// </summary>
		public double[] XPos { get; set; }
		public double[] YPos { get; set; }
		public string[] TextResults { get; set; }
		public string[] TextValues { get; set; }
		public Brush[] TextForegrounds { get; set; }
		/// <summary>
		/// 0 when Regleur is set and 100 otherwise, as set by RefreshCompat.
		/// </summary>
		public double HideOpacity { get; set; }

		/// <summary>
		/// Port in use; null until the first CommandOpen, which replaces it on each call.
		/// </summary>
		private SerialPort COMPort;
		/// <summary>
		/// Current handler for incoming serial text, replaced by each command before it sends.
		/// While it is null, SerialDataReceived drops the chunk.
		/// </summary>
		private Action<string> SerialReceiver;

		/// <summary>
		/// Splits the buffered text on carriage returns. Example: with an empty buffer, the chunk
		/// "1:2:3:4:5:6:7\r1:" yields one full line that fills MesuredValues, and "1:" stays
		/// buffered until the rest arrives.
		/// </summary>
		private void MesureReceiver(string data)
		{
			// ajout au buffer
			ReceivedMesureText += data;

			// recherche du EOL
			int eol = ReceivedMesureText.IndexOf("\r");

			// EOL found
			while ((eol >= 0) && (ReceivedMesureText.Length > 0))
			{
				// The line taken keeps its trailing carriage return; every complete line of the
				// chunk is handled in turn, and an unfinished one stays buffered.
				string line = ReceivedMesureText.Substring(0, eol + 1);
				ReceivedMesureText = ReceivedMesureText.Remove(0, eol + 1);

				// A line with fewer than seven colon-separated fields is ignored entirely; fields
				// after the seventh are ignored.
				string[] values = line.Split(':');
				if (values.Length >= 7)
				{
					for (int i = 0; i < 7; i++)
					{
						try
						{
							// Parsed with the invariant culture, so a dot is the decimal
							// separator. The last field still carries the "\r", which float.Parse
							// accepts as trailing white space under its default number style. A
							// field that fails to parse keeps its previous value, which is 0 after
							// CommandMTS.
							MesuredValues[i] = float.Parse(values[i], CultureInfo.InvariantCulture);
						}
						catch
						{
							// nothing
						}
					}
					// One notification per complete line that had at least seven fields.
					OnPropertyChanged("MesuredValues");
				}
				eol = ReceivedMesureText.IndexOf("\r");
			}
		}


		/// <summary>
		/// Runs on the serial worker thread and pushes everything onto the UI thread through the
		/// dispatcher, because it touches the timer, a bound property and the text box.
		/// </summary>
		private void CycleReceiver(string data)
		{
			_dispatcher.Invoke(() =>
			{
				// Stop then Start restarts the 15 s countdown, so the capture only ends after 15 s
				// with no new chunk.
				CycleTimer.Stop();
				CycleTimer.Start();
				ReceivedCycleText += data;
				OnPropertyChanged("ReceivedCycleText");
				// Autoscroll
				MainWindow.CycleTBox.CaretIndex = MainWindow.CycleTBox.Text.Length;
				MainWindow.CycleTBox.ScrollToEnd();
			});
		}

		/// <summary>
		/// Installed for commands whose replies are not used, and at the end of a cycle, so later
		/// data is read from the port and discarded.
		/// </summary>
		private void DummyReceiver(string data)
		{
			// nothing				
		}


		/// <summary>
		/// Each status holds the resource path of a green or red light image.
		/// </summary>
		public string ComStatus { get; set; }
		public string CycleStatus { get; set; }
		public string MeasureStatus { get; set; }
		static string GreenStatus = "/Resources/green_light.png";
		static string RedStatus = "/Resources/red_light.png";

		private static Brush neutralBrush = new SolidColorBrush(Colors.LightGray);
		private static Brush goodBrush = new SolidColorBrush(Colors.LightGreen);
		private static Brush badBrush = new SolidColorBrush(Colors.IndianRed);
		/// <summary>
		/// Shows the message in the window's status label with a background matching the level, and
		/// echoes it to the console. It writes to the label directly, so it must run on the UI
		/// thread.
		/// </summary>
		private void DebugLog(string text, LogLevel level)
		{
			MainWindow.DebugText.Content = text;
			switch (level)
			{
				case LogLevel.Neutral:
					MainWindow.DebugText.Background = neutralBrush;
					break;

				case LogLevel.Good:
					MainWindow.DebugText.Background = goodBrush;
					break;

				case LogLevel.Bad:
					MainWindow.DebugText.Background = badBrush;
					break;
			}
			Console.WriteLine(text);
		}

		#endregion


		#region "Methodes"


		/// <summary>
		/// Méthodes pour MAJ de la date système
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		void dispatcherTimer_Tick(object sender, EventArgs e)
		{
			// Formatted with the current culture, so the month name follows the machine's
			// language.
			DateHeureSysteme = DateTime.Now.ToString("d MMMM yyyy HH:mm:ss");
		}


		/// <summary>
		/// Order matters here. CompatEnabled and Compatibility must exist before the final
		/// RefreshCompat, which reads Compatibility.Resistance and writes into CompatEnabled.
		/// </summary>
		public MainViewModel(Dispatcher dispatcher)
		{
			_dispatcher = dispatcher;

			ToolVersion = "IHM RMT 1.8";

			// première phase sélectionnée
			Phases = new bool[3] { true, false, false };

			// Liste ports COM
			COMPorts = new ObservableCollection<string>();
			// SelectedCOMPort is still null here, so the first port found, if any, is selected.
			RefreshCOMPorts(true);

			HelpWindow = new HelpWindow();
			HelpWindow.Owner = MainWindow;

			CompatWindow = new CompatWindow(this);
			CompatWindow.Owner = MainWindow;

			// Serial framing itself (8 data bits, no parity, one stop bit) is fixed in OpenCom;
			// only the speed is a property.
			SelectedSpeed = 9600;

			// content captures
			VoltageTypes = new Dictionary<string, string>();
			VoltageTypes.Add("S", "Simples");
			VoltageTypes.Add("C", "Composées");
			// Measures default to the "S" voltage type.
			SelectedVoltageType = "S";

			// Fixed length 7, which is what MesureReceiver and CommandMTS index up to.
			MesuredValues = new float[7];
			OnPropertyChanged("MesuredValues");

			// enable/disable des cellules du tableau "Renseignements transformateur"
			CompatEnabled = new bool[3][];
			// These all-true rows are temporary; RefreshCompat at the end of the constructor
			// overwrites them from the Compatibility flags.
			CompatEnabled[0] = new bool[] { true, true, true, true, true, true };
			CompatEnabled[1] = new bool[] { true, true, true, true, true, true };
			CompatEnabled[2] = new bool[] { true, true, true, true, true, true };
			OnPropertyChanged("CompatEnabled");

			// présentation graphique
			XPos = new double[3];
			YPos = new double[3];
			TextResults = new string[3];
			TextValues = new string[3];
			TextForegrounds = new Brush[3];
			// Matches Regleur being true in InitCreator; RefreshCompat sets it again anyway.
			HideOpacity = 0;
			OnPropertyChanged("HideOpacity");

			// AccessAllowed
			AllowSerial = false;
			OnPropertyChanged("AllowSerial");
			AllowARM = false;
			OnPropertyChanged("AllowARM");

			// réglage du timer de mise à jour de l'affichage date/heure
			PollingTimer = new DispatcherTimer();
			PollingTimer.Tick += new EventHandler(this.dispatcherTimer_Tick);
			PollingTimer.Interval = new TimeSpan(0, 0, 1);
			// Starts at once, so the clock text updates each second for the life of the view
			// model.
			PollingTimer.Start();

			// réglage du timer pour la fin de trame cycle, sera activé au premier caractère reçu
			CycleTimer = new DispatcherTimer();
			CycleTimer.Tick += new EventHandler(this.dispatcherTimer_Cycle);
			// Not started here; CommandCYC starts it only after a successful send.
			CycleTimer.Interval = new TimeSpan(0, 0, 15);

			// source d'images de MigraDoc, nécessaire au logo du rapport
			MigraDoc.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes.ImageSource.ImageSourceImpl = new PdfSharpCore.Utils.ImageSharpImageSource<SixLabors.ImageSharp.PixelFormats.Rgba32>();

			// images des diodes d'état
			ComStatus = RedStatus;
			// Every light starts red until a port opens or a command succeeds.
			CycleStatus = RedStatus;
			MeasureStatus = RedStatus;
			OnPropertyChanged("ComStatus");
			OnPropertyChanged("CycleStatus");
			OnPropertyChanged("MeasureStatus");

			// reset du CycleText
			ReceivedCycleText = string.Empty;
			OnPropertyChanged("ReceivedCycleText");

			// initialisation Creator et Device
			InitCreator();

			// rafraichir la compatibilité
			RefreshCompat(null);
		}


		/// <summary>
		/// Actualiser liste des ports COM
		/// </summary>
		public void RefreshCOMPorts(bool selectFirst)
		{
			// Rebuilds the list from the ports present now. With ports COM1 and COM3 and COM3
			// selected before, selectFirst false keeps COM3 and true switches to COM1. With no
			// port present, SelectedCOMPort keeps its old value even though it is not in the list.
			string lastPort = SelectedCOMPort;
			bool lastFound = false;
			COMPorts.Clear();
			foreach (string port in SerialPort.GetPortNames())
			{
				COMPorts.Add(port);
				if (port == lastPort)
					lastFound = true;
			}

			// Default choice is the first port; the previous choice only wins below when asked and
			// still present.
			if (COMPorts.Count > 0)
				SelectedCOMPort = COMPorts[0];

			if (!selectFirst)
				if (lastFound)
					SelectedCOMPort = lastPort;

			OnPropertyChanged("SelectedCOMPort");
		}


		/// <summary>
		/// Builds a new SerialPort on each call. The receive handler is attached before Open, so no
		/// early data is missed. On failure the unopened object is still returned and stored by
		/// CommandOpen, so a later write on it throws and goes through WriteCom's failure path.
		/// </summary>
		private SerialPort OpenCom()
		{
			SerialPort _serialPort = new SerialPort();
			try
			{
				_serialPort.PortName = SelectedCOMPort;
				_serialPort.BaudRate = SelectedSpeed;
				_serialPort.Parity = Parity.None;
				_serialPort.DataBits = 8;
				_serialPort.StopBits = StopBits.One;
				_serialPort.Handshake = Handshake.None;
				// With these 30 ms limits, a write that cannot finish throws a TimeoutException,
				// which WriteCom treats as a lost connection.
				_serialPort.ReadTimeout = 30;
				_serialPort.WriteTimeout = 30;

				_serialPort.DataReceived += new SerialDataReceivedEventHandler(SerialDataReceived);
				_serialPort.Open();
				AllowSerial = true;
				OnPropertyChanged("AllowSerial");
				AllowARM = true;
				OnPropertyChanged("AllowARM");
				DebugLog("Port " + SelectedCOMPort + " ouvert", LogLevel.Good);
				ComStatus = GreenStatus;
				OnPropertyChanged("ComStatus");
			}
			catch (Exception)
			{
				DebugLog("Connexion impossible au port " + SelectedCOMPort, LogLevel.Bad);
				ComStatus = RedStatus;
				OnPropertyChanged("ComStatus");
				// The port list is rebuilt with the first port selected, so a vanished port is
				// dropped from the choices.
				RefreshCOMPorts(true);
			}
			return _serialPort;
		}


		/// <summary>
		/// Disables the serial controls and turns the light red before closing the port.
		/// </summary>
		private void CloseCom(SerialPort serial)
		{
			// fermer le port COM
			AllowSerial = false;
			OnPropertyChanged("AllowSerial");
			AllowARM = false;
			OnPropertyChanged("AllowARM");
			ComStatus = RedStatus;
			OnPropertyChanged("ComStatus");
			serial.Close();
		}


		// Trame simple
		private bool WriteCom(string data)
		{
			bool ret = true;

			try
			{
				// Envoi du message sur le port série
				COMPort.Write(data);
			}
			catch (Exception)
			{
				CloseCom(COMPort);
				ret = false;
				DebugLog("Perte de la connexion à l'équipement", LogLevel.Bad);
				RefreshCOMPorts(true);
			}

			return ret;
		}


		/// <summary>
		/// Runs on a SerialPort worker thread. ReadExisting returns whatever has arrived so far, so
		/// a reply can be split across several calls; both receivers handle that by buffering.
		/// </summary>
		private void SerialDataReceived(object sender, SerialDataReceivedEventArgs e)
		{
			var port = (SerialPort)sender;
			SerialReceiver?.Invoke(port.ReadExisting());
		}


		#endregion


		#region "SaveFile"

		/// <summary>
		/// Passes the chosen path to the action only when the dialog returns true; param is not
		/// used.
		/// </summary>
		private void LoadFileDialog(object param, string extension, string filter, Action<string> action)
		{
			OpenFileDialog dlg = new OpenFileDialog();

			// Set filter for file extension and default file extension 
			dlg.DefaultExt = extension; // ".txt", ".rmt"
			dlg.Filter = filter; // "Fichiers texte (*.txt)|*.txt|Tous les fichiers(*.*)|*"

			// Show open file dialog box
			bool? result = dlg.ShowDialog();

			// Process open file dialog box results 
			if (result == true)
				action(dlg.FileName);
		}

		/// <summary>
		/// Same contract as LoadFileDialog, with a save dialog: the action runs only on a confirmed
		/// path.
		/// </summary>
		private void SaveFileDialog(object param, string extension, string filter, Action<string> action)
		{
			SaveFileDialog dlg = new SaveFileDialog();

			// Set filter for file extension and default file extension 
			dlg.DefaultExt = extension; // ".txt", ".rmt"
			dlg.Filter = filter; // "Fichiers texte (*.txt)|*.txt|Tous les fichiers(*.*)|*"

			// Show save file dialog box
			bool? result = dlg.ShowDialog();

			// Process save file dialog box results 
			if (result == true)
				action(dlg.FileName);
		}


		private void ExportCycleText(string fileName)
		{
			// Overwrites an existing file, and writes the raw cycle text as received.
			StreamWriter stream = new StreamWriter(File.Create(fileName), System.Text.Encoding.UTF8);
			stream.Write(ReceivedCycleText);
			// Close flushes the buffered text. The writer uses Encoding.UTF8, which puts a byte
			// order mark at the start of the file.
			stream.Close();
		}



		#endregion


		#region "FonctionsCMD"

		private void ShowHelp(object param)
		{
			// Modal: blocks until the help window is closed.
			HelpWindow.ShowDialog();
		}


		/// <summary>
		/// Refreshes the derived cells with UpdateCompat first, so the points use current ratio and
		/// resistance values. It then places one point per column, sets its verdict text and
		/// colour, and shows the window modally.
		/// </summary>
		private void ShowCompat(object param)
		{
			// dernière mise à jour des données
			UpdateCompat(param);

			// calcul des XPos et YPos
			double[] valr = new double[3];
			// The comma is turned into a dot so "12,5" reads as 12.5 under the invariant culture.
			// A cell that fails to parse leaves 0 in the array.
			double.TryParse(Compatibility.Premiere[Idx_resistance].Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out valr[0]);
			double.TryParse(Compatibility.Mediane[Idx_resistance].Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out valr[1]);
			double.TryParse(Compatibility.Derniere[Idx_resistance].Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out valr[2]);
			double[] valrap = new double[3];
			double.TryParse(Compatibility.Premiere[Idx_rapport].Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out valrap[0]);
			double.TryParse(Compatibility.Mediane[Idx_rapport].Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out valrap[1]);
			double.TryParse(Compatibility.Derniere[Idx_rapport].Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out valrap[2]);

			// mise à jour des XPos et YPos
			for (int i = 0; i < 3; i++)
			{
				// Linear mapping of resistance to X and ratio to Y. Example: resistance 20 and
				// ratio 5 give X = 34 + 214 = 248 and Y = 259 − 115.5 = 143.5.
				XPos[i] = 34 + 10.7 * valr[i];
				YPos[i] = 259 - 23.1 * valrap[i];

				// set couleur et texte
				string text;
				Brush fg;
				bool show;
				// Verdict rules are in ResultFromValues; show comes back false only when a value
				// is 0 or not finite.
				ResultFromValues(valr[i], valrap[i], out text, out fg, out show);

				// Example: 12.5 and 2.5 become "12,5; 2,5". The format uses the current culture,
				// and the Replace makes the separator a comma in either case.
				TextValues[i] = string.Format("{0:0.###}; {1:0.###}", valr[i], valrap[i]);
				TextValues[i] = TextValues[i].Replace('.', ',');
				TextResults[i] = text;
				TextForegrounds[i] = fg;

				// A point that cannot be judged is moved to x = 1000 instead of its computed
				// place; its text still reads NOK.
				if (!show)
					XPos[i] = 1000;
			}

			OnPropertyChanged("XPos");
			OnPropertyChanged("YPos");
			OnPropertyChanged("TextValues");
			OnPropertyChanged("TextResults");
			OnPropertyChanged("TextForegrounds");
			// Notifications are raised before the modal call so the window opens with the new
			// values.
			CompatWindow.ShowDialog();
		}

		/// <summary>
		/// Treats NaN, either infinity and exactly 0 as invalid. Because of the 0 case, a cell that
		/// failed to parse also counts as invalid.
		/// </summary>
		private bool IsDoubleInvalid(double val)
		{
			bool ret = false;
			ret |= double.IsNaN(val);
			ret |= double.IsInfinity(val);
			ret |= val == 0;
			return ret;
		}

		/// <summary>
		/// Checks run in order: any invalid value gives a hidden NOK; a resistance below 12 gives
		/// NOK; a resistance/ratio quotient below 4.6 gives NOK; anything else is OK. A new brush
		/// is made on every call.
		/// </summary>
		private void ResultFromValues(double zcc, double rapport, out string text, out Brush color, out bool show)
		{
			if (IsDoubleInvalid(zcc) || IsDoubleInvalid(rapport))
			{
				text = "NOK";
				color = new SolidColorBrush(Colors.Red);
				show = false;
				return;
			}

			// zcc
			if (zcc < 12.0)
			{
				text = "NOK";
				color = new SolidColorBrush(Colors.Red);
				show = true;
				return;
			}

			// zcc / rapport
			if ((zcc / rapport) < 4.6)
			{
				text = "NOK";
				color = new SolidColorBrush(Colors.Red);
				show = true;
				return;
			}

			text = "OK";
			color = new SolidColorBrush(Colors.Green);
			show = true;
		}


		private void CloseApp(object param)
		{
			MainWindow.Close();
			// Closing the window alone would leave the help and compatibility windows alive, so
			// the whole application is shut down.
			Application.Current.Shutdown();
		}


		private void MinimizeApp(object param)
		{
			MainWindow.WindowState = System.Windows.WindowState.Minimized;
		}


		private void MaximizeApp(object param)
		{
			// Toggles between maximized and normal; a minimized window becomes maximized.
			if (MainWindow.WindowState == System.Windows.WindowState.Maximized)
				MainWindow.WindowState = System.Windows.WindowState.Normal;
			else
				MainWindow.WindowState = System.Windows.WindowState.Maximized;
		}


		/// <summary>
		/// Only one port object is held: the old one is closed and cleared before a new one is
		/// opened, even when the port name is unchanged.
		/// </summary>
		private void CommandOpen(object param)
		{
			// fermer le port COM
			if (COMPort != null)
			{
				CloseCom(COMPort);
				COMPort = null;
			}

			// ouvrir le port COM
			COMPort = OpenCom();
		}

		/// <summary>
		/// Retourne le flux de la ressource incorporée
		/// spécifiée en paramètre
		/// </summary>
		public static Stream GetStreamFromResource(string path)
		{
			var assembly = Assembly.GetExecutingAssembly();
			var stream = assembly.GetManifestResourceStream(path);
			return stream;
		}


		// Print large numbers so auto-format doesn't apply
		private void PrintBigNumber(MigraDoc.DocumentObjectModel.Paragraph para, decimal value)
		{
			if(value < 1000)
			{
				para.AddText(string.Format("{0:G6} ", value));
			}
			else if (value < 1000000)
			{
				para.AddText(string.Format("{0:G6} k", value/1000));
			}
			else
			{
				para.AddText(string.Format("{0:G6} M", value/1000000));
			}
		}


		/// <summary>
		/// Parses ReceivedCycleText into a Rapport and lays out sections in order: cover page;
		/// ratio table; magnetising current and phase-angle charts; short-circuit table; and, with
		/// more than one tap entry, tap-change minima. It then renders, saves and opens the PDF.
		/// Any exception anywhere is reported in a message box instead of propagating.
		/// </summary>
		private void BuildReport(string fileName)
		{
			try
			{
				Rapport rapport = Rapport.CreateFromString(ReceivedCycleText);
				// The current installer data is attached so the cover page reads it through
				// rapport.Creator.
				rapport.Creator = Creator;

				var pdf = new MigraDoc.Rendering.PdfDocumentRenderer(false);
				var doc = new MigraDoc.DocumentObjectModel.Document();
				pdf.Document = doc;

				// page général du rapport
				var pageSetup = doc.DefaultPageSetup.Clone();
				pageSetup.LeftMargin = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(0.5);
				pageSetup.RightMargin = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(0.5);
				pageSetup.TopMargin = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(3.5);
				pageSetup.BottomMargin = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(1.2);
				pageSetup.HeaderDistance = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(0.5);
				pageSetup.FooterDistance = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(0.5);

				// Add a section to the document.
				var section = doc.AddSection();
				section.PageSetup = pageSetup.Clone();


				// style
				var borderLine = new MigraDoc.DocumentObjectModel.Border();
				borderLine.Width = "1pt";
				borderLine.Color = MigraDoc.DocumentObjectModel.Colors.DarkGray;


				//** entête
				var headerMessage = section.Headers.Primary.AddParagraph();
				headerMessage.Format.Alignment = MigraDoc.DocumentObjectModel.ParagraphAlignment.Right;

				// logo
				System.IO.Stream strm = GetStreamFromResource("IHM_RMT.Resources.logo_bleu.png");
				// MigraDoc adds images by file path, so the embedded logo is first copied to a
				// temporary file, deleted once the PDF is saved.
				string path = Path.GetTempFileName();
				using (strm)
				using (FileStream stream = File.OpenWrite(path))
				{
					strm.Seek(0, SeekOrigin.Begin);
					strm.CopyTo(stream);
					strm.Close();
				}
				// The Resources instance is used only to read its "Version" entry for the header
				// text.
				Resources res = new Resources();
				res.InitializeComponent();
				MigraDoc.DocumentObjectModel.Shapes.Image img = headerMessage.AddImage(MigraDoc.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes.ImageSource.FromFile(path));
				img.Width = "1cm";
				img.LockAspectRatio = true;

				// texte
				headerMessage.AddLineBreak();
				headerMessage.AddText(string.Format("RMT View {0}", res["Version"]));
				headerMessage.AddLineBreak();
				headerMessage.AddText("Copyright EVDATRO 2018");
				headerMessage.AddLineBreak();
				headerMessage.AddLineBreak();
				// The bottom border under the header paragraph separates it from page content.
				headerMessage.Format.Borders.Bottom = borderLine.Clone();

				// pied de page avec numéro de page
				var paragraph = section.Footers.Primary.AddParagraph();
				// Renders as current page over total pages, for example "3/7".
				paragraph.AddPageField();
				paragraph.AddText("/");
				paragraph.AddNumPagesField();
				paragraph.Format.Borders.Top = borderLine.Clone();
				paragraph.Format.Alignment = MigraDoc.DocumentObjectModel.ParagraphAlignment.Center;
				//**


				//** page de garde
				paragraph = section.AddParagraph();
				paragraph.AddLineBreak();
				paragraph.AddText("RAPPORT DE CONTROLE DES");
				paragraph.AddLineBreak();
				paragraph.AddText("CARACTERISTIQUES TRANSFORMATEUR");
				paragraph.AddLineBreak();
				paragraph.AddLineBreak();
				paragraph.Format.Font.Size = 16;
				paragraph.Format.Alignment = MigraDoc.DocumentObjectModel.ParagraphAlignment.Center;
				paragraph.Format.Shading.Color = MigraDoc.DocumentObjectModel.Colors.SlateGray;

				paragraph = section.AddParagraph();
				paragraph.Format.Borders.Top = borderLine.Clone();
				paragraph.Format.Borders.Bottom = borderLine.Clone();
				paragraph.Format.Borders.Left = borderLine.Clone();
				paragraph.Format.Borders.Right = borderLine.Clone();
				paragraph.Format.SpaceBefore = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(1);
				paragraph.Format.SpaceAfter = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(1);
				paragraph.Format.Borders.Distance = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(0.2);
				paragraph.AddLineBreak();

				paragraph.AddFormattedText("Date d'édition du rapport : " + rapport.Header.CreationDate, MigraDoc.DocumentObjectModel.TextFormat.Bold);
				paragraph.AddLineBreak();
				paragraph.AddLineBreak();

				paragraph.AddFormattedText("Intervenant :", MigraDoc.DocumentObjectModel.TextFormat.Bold);
				paragraph.AddLineBreak();
				paragraph.AddFormattedText("Société : " + rapport.Creator.Company, MigraDoc.DocumentObjectModel.TextFormat.Bold);
				paragraph.AddLineBreak();
				paragraph.AddText("Nom : " + rapport.Creator.Name);
				paragraph.AddLineBreak();
				paragraph.AddText("Tél. : " + rapport.Creator.Phone);
				paragraph.AddLineBreak();
				paragraph.AddText("Fax : " + rapport.Creator.Fax);
				paragraph.AddLineBreak();
				paragraph.AddText("Adresse : " + rapport.Creator.Address);
				paragraph.AddLineBreak();
				paragraph.AddText("E-mail : " + rapport.Creator.Email);
				paragraph.AddLineBreak();
				paragraph.AddLineBreak();

				paragraph.AddFormattedText("Caractéristiques de l'appareil : ", MigraDoc.DocumentObjectModel.TextFormat.Bold);
				paragraph.AddText(rapport.Header.Version);
				paragraph.AddLineBreak();
				paragraph.AddLineBreak();

				paragraph.AddFormattedText("Caractéristiques du tranformateur :", MigraDoc.DocumentObjectModel.TextFormat.Bold);
				paragraph.AddLineBreak();
				paragraph.AddText("Code : " + Device.Code);
				paragraph.AddLineBreak();

				// Empty fields are written back to Device as "0", so the decimal.Parse calls below
				// get a number. Non-numeric text still makes Parse throw, and the outer catch
				// reports it.
				Device.Primary = string.IsNullOrEmpty(Device.Primary) ? "0" : Device.Primary;
				Device.Secondary = string.IsNullOrEmpty(Device.Secondary) ? "0" : Device.Secondary;
				Device.Power = string.IsNullOrEmpty(Device.Power) ? "0" : Device.Power;

				paragraph.AddText("Rapport : ");
				// Example: primary "20000" and secondary "400" print as "20 kV / 400 V" followed
				// by the ratio text from the capture header.
				PrintBigNumber(paragraph, decimal.Parse(Device.Primary));
				paragraph.AddText("V / ");
				PrintBigNumber(paragraph, decimal.Parse(Device.Secondary));
				paragraph.AddText("V " + rapport.Header.DeviceRatio);
				paragraph.AddLineBreak();

				paragraph.AddText("Puissance : ");
				PrintBigNumber(paragraph, decimal.Parse(Device.Power));
				paragraph.AddText("VA");
				paragraph.AddLineBreak();
				paragraph.AddLineBreak();

				paragraph.AddFormattedText("Paramètres de l'essai :", MigraDoc.DocumentObjectModel.TextFormat.Bold);
				paragraph.AddLineBreak();
				paragraph.AddText(rapport.Header.InjectedVoltage);
				paragraph.AddLineBreak();
				paragraph.AddText(rapport.Header.MeasuredVoltage);
				paragraph.AddLineBreak();
				// The injected-voltage text decides the labels: with "entre neutre" the three
				// values are labelled V1 to V3, otherwise U12, U23 and U31. Each value is
				// Descending[phase, 0, 0].
				if (rapport.Header.InjectedVoltage.Contains("entre neutre"))
				{
					paragraph.AddText(string.Format("Tension primaire V1 : {0} V", rapport.Current.Descending[0, 0, 0]));
					paragraph.AddLineBreak();
					paragraph.AddText(string.Format("Tension primaire V2 : {0} V", rapport.Current.Descending[1, 0, 0]));
					paragraph.AddLineBreak();
					paragraph.AddText(string.Format("Tension primaire V3 : {0} V", rapport.Current.Descending[2, 0, 0]));
				}
				else
				{
					paragraph.AddText(string.Format("Tension primaire U12 : {0} V", rapport.Current.Descending[0, 0, 0]));
					paragraph.AddLineBreak();
					paragraph.AddText(string.Format("Tension primaire U23 : {0} V", rapport.Current.Descending[1, 0, 0]));
					paragraph.AddLineBreak();
					paragraph.AddText(string.Format("Tension primaire U31 : {0} V", rapport.Current.Descending[2, 0, 0]));
				}
				paragraph.AddLineBreak();
				paragraph.AddText(string.Format("Fréquence du réseau : {0} Hz", rapport.Frequency));
				//**


				//** GRILLE ENR RAPPORT		
				// Add a section to the document.
				section = doc.AddSection();
				section.PageSetup = pageSetup.Clone();

				paragraph = section.AddParagraph();
				paragraph.Format.SpaceAfter = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(1);
				paragraph.Format.Alignment = MigraDoc.DocumentObjectModel.ParagraphAlignment.Center;
				paragraph.AddText("RAPPORT DE TRANSFORMATION");
				paragraph.AddLineBreak();
				paragraph.AddText("(tension primaire / tension secondaire) sur chaque prise");
				paragraph.AddLineBreak();
				paragraph.AddLineBreak();

				// The warning appears when the injected and measured voltages are of different
				// kinds, one between phases and the other to neutral.
				if (
					(rapport.Header.InjectedVoltage.Contains("entre phases") && !rapport.Header.MeasuredVoltage.Contains("entre phases")) 
					||
					(rapport.Header.InjectedVoltage.Contains("entre neutre") && !rapport.Header.MeasuredVoltage.Contains("entre neutre"))
				)
				{
					paragraph.AddText("ATTENTION ! les valeurs sont calculées pour un réseau équilibré.");
					paragraph.AddLineBreak();
				}

				var table = section.AddTable();
				table.Borders.Width = 1;
				table.Rows.Alignment = MigraDoc.DocumentObjectModel.Tables.RowAlignment.Center;

				// 5 columns
				table.AddColumn(MigraDoc.DocumentObjectModel.Unit.FromCentimeter(4)).Format.Alignment = MigraDoc.DocumentObjectModel.ParagraphAlignment.Center;
				var col1 = table.AddColumn(MigraDoc.DocumentObjectModel.Unit.FromCentimeter(4));
				col1.Format.Alignment = MigraDoc.DocumentObjectModel.ParagraphAlignment.Right;
				col1.RightPadding = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(1);
				var col2 = table.AddColumn(MigraDoc.DocumentObjectModel.Unit.FromCentimeter(4));
				col2.Format.Alignment = MigraDoc.DocumentObjectModel.ParagraphAlignment.Right;
				col2.RightPadding = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(1);
				var col3 = table.AddColumn(MigraDoc.DocumentObjectModel.Unit.FromCentimeter(4));
				col3.Format.Alignment = MigraDoc.DocumentObjectModel.ParagraphAlignment.Right;
				col3.RightPadding = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(1);
				var col4 = table.AddColumn(MigraDoc.DocumentObjectModel.Unit.FromCentimeter(4));
				col4.Format.Alignment = MigraDoc.DocumentObjectModel.ParagraphAlignment.Right;
				col4.RightPadding = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(1);

				// header
				var row = table.AddRow();
				row.Height = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(0.5);
				row.VerticalAlignment = MigraDoc.DocumentObjectModel.Tables.VerticalAlignment.Center;
				row.Shading.Color = MigraDoc.DocumentObjectModel.Colors.Gray;
				row.Cells[0].AddParagraph("Pos. Régl.");
				row.Cells[1].AddParagraph("Phase 1");
				row.Cells[2].AddParagraph("Phase 2");
				row.Cells[3].AddParagraph("Phase 3");
				row.Cells[4].AddParagraph("Moyenne");

				// table
				int pos = 0;
				// One row per ratio entry, numbered from 1. The last column is the plain mean of
				// the three phases, for example 50.1, 50.0 and 49.9 average to 50.000.
				foreach (var entry in rapport.Ratio.Entries)
				{
					pos++;
					row = table.AddRow();
					row.Height = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(0.5);
					row.VerticalAlignment = MigraDoc.DocumentObjectModel.Tables.VerticalAlignment.Center;

					row.Cells[0].AddParagraph(string.Format("{0}", pos));
					row.Cells[1].AddParagraph(string.Format("{0:f3}", entry[0]));
					row.Cells[2].AddParagraph(string.Format("{0:f3}", entry[1]));
					row.Cells[3].AddParagraph(string.Format("{0:f3}", entry[2]));
					row.Cells[4].AddParagraph(string.Format("{0:f3}", (entry[0] + entry[1] + entry[2]) / 3));
				}

				// Add a section to the document.
				section = doc.AddSection();
				section.PageSetup = pageSetup.Clone();

				paragraph = section.AddParagraph();
				paragraph.Format.SpaceAfter = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(1);
				paragraph.Format.Alignment = MigraDoc.DocumentObjectModel.ParagraphAlignment.Center;
				paragraph.AddText("INTENSITE MAGNETISANTE : I0 (A)");
				paragraph.AddLineBreak();
				paragraph.AddText("Courant à vide au primaire sur la prise médiane");
				paragraph.AddLineBreak();

				table = section.AddTable();
				table.Borders.Width = 1;
				table.Rows.Alignment = MigraDoc.DocumentObjectModel.Tables.RowAlignment.Center;

				// 5 columns
				table.AddColumn(MigraDoc.DocumentObjectModel.Unit.FromCentimeter(4)).Format.Alignment = MigraDoc.DocumentObjectModel.ParagraphAlignment.Center;
				col1 = table.AddColumn(MigraDoc.DocumentObjectModel.Unit.FromCentimeter(4));
				col1.Format.Alignment = MigraDoc.DocumentObjectModel.ParagraphAlignment.Right;
				col1.RightPadding = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(1);
				col2 = table.AddColumn(MigraDoc.DocumentObjectModel.Unit.FromCentimeter(4));
				col2.Format.Alignment = MigraDoc.DocumentObjectModel.ParagraphAlignment.Right;
				col2.RightPadding = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(1);
				col3 = table.AddColumn(MigraDoc.DocumentObjectModel.Unit.FromCentimeter(4));
				col3.Format.Alignment = MigraDoc.DocumentObjectModel.ParagraphAlignment.Right;
				col3.RightPadding = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(1);
				col4 = table.AddColumn(MigraDoc.DocumentObjectModel.Unit.FromCentimeter(4));
				col4.Format.Alignment = MigraDoc.DocumentObjectModel.ParagraphAlignment.Right;
				col4.RightPadding = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(1);

				// header
				row = table.AddRow();
				row.Height = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(0.5);
				row.VerticalAlignment = MigraDoc.DocumentObjectModel.Tables.VerticalAlignment.Center;
				row.Shading.Color = MigraDoc.DocumentObjectModel.Colors.Gray;
				row.Cells[0].AddParagraph("Pos. Régl.");
				row.Cells[1].AddParagraph("Phase 1");
				row.Cells[2].AddParagraph("Phase 2");
				row.Cells[3].AddParagraph("Phase 3");
				row.Cells[4].AddParagraph("Moyenne");

				// move table
				{
					row = table.AddRow();
					row.Height = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(0.5);
					row.VerticalAlignment = MigraDoc.DocumentObjectModel.Tables.VerticalAlignment.Center;

					// A single row for the middle tap position reported by the capture, with its
					// three no-load currents and their mean.
					row.Cells[0].AddParagraph(string.Format("{0}", rapport.MiddlePosition));
					row.Cells[1].AddParagraph(string.Format("{0:f3}", rapport.Current.EmptyCurrent[0]));
					row.Cells[2].AddParagraph(string.Format("{0:f3}", rapport.Current.EmptyCurrent[1]));
					row.Cells[3].AddParagraph(string.Format("{0:f3}", rapport.Current.EmptyCurrent[2]));
					row.Cells[4].AddParagraph(string.Format("{0:f3}", (rapport.Current.EmptyCurrent[0] + rapport.Current.EmptyCurrent[1] + rapport.Current.EmptyCurrent[2]) / 3));
				}			

				paragraph = section.AddParagraph();
				paragraph.AddLineBreak();
				paragraph.AddLineBreak();
				paragraph.AddLineBreak();
				paragraph.Format.SpaceAfter = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(1);
				paragraph.Format.Alignment = MigraDoc.DocumentObjectModel.ParagraphAlignment.Center;
				paragraph.AddText("INDICE HORAIRE");
				paragraph.AddLineBreak();
				paragraph.AddText("Déphasage entre les tensions primaires et secondaires du transformateur à vide sur la prise médiane");
				paragraph.AddLineBreak();
				paragraph.AddLineBreak();
				// The phase charts are drawn only when injection and measurement are of the same
				// kind; otherwise a sentence says they cannot be computed.
				if (
					(rapport.Header.InjectedVoltage.Contains("entre phases") && rapport.Header.MeasuredVoltage.Contains("entre phases")) 
					||
					(rapport.Header.InjectedVoltage.Contains("entre neutre") && rapport.Header.MeasuredVoltage.Contains("entre neutre"))
				)
				{
					table = section.AddTable();
					table.Rows.Alignment = MigraDoc.DocumentObjectModel.Tables.RowAlignment.Center;

					// 3 columns
					table.AddColumn(MigraDoc.DocumentObjectModel.Unit.FromCentimeter(5.25));
					table.AddColumn(MigraDoc.DocumentObjectModel.Unit.FromCentimeter(5.25));
					table.AddColumn(MigraDoc.DocumentObjectModel.Unit.FromCentimeter(5.25));

					// center it
					double leftOverSpace = (section.PageSetup.PageWidth.Centimeter - section.PageSetup.LeftMargin.Centimeter - section.PageSetup.RightMargin.Centimeter - 3 * 5.25) / 2;
					table.Rows.LeftIndent = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(leftOverSpace);

					// content
					row = table.AddRow();
					row.Height = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(0.5);
					row.VerticalAlignment = MigraDoc.DocumentObjectModel.Tables.VerticalAlignment.Center;

					for (int i = 0; i < 3; i++)
					{
						// Chart
						var chart = row.Cells[i].AddChart(MigraDoc.DocumentObjectModel.Shapes.Charts.ChartType.Pie2D);
						chart.Width = "5cm";
						chart.Height = "5cm";
						var series = chart.SeriesCollection.AddSeries();
						// Two slices: the angle and its complement to 360. An angle of 30 gives
						// slices 30 and 330. Both slices are filled transparent.
						series.Add(new double[] { rapport.Current.Angles[i], 360d - rapport.Current.Angles[i] });
						(series.Elements[0] as MigraDoc.DocumentObjectModel.Shapes.Charts.Point).FillFormat.Color = MigraDoc.DocumentObjectModel.Colors.Transparent;
						(series.Elements[1] as MigraDoc.DocumentObjectModel.Shapes.Charts.Point).FillFormat.Color = MigraDoc.DocumentObjectModel.Colors.Transparent;
					}

					// sous titres
					row = table.AddRow();
					row.Height = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(0.5);
					row.VerticalAlignment = MigraDoc.DocumentObjectModel.Tables.VerticalAlignment.Center;
					row.Cells[0].AddParagraph("Phase 1").Format.Alignment = MigraDoc.DocumentObjectModel.ParagraphAlignment.Center;
					row.Cells[1].AddParagraph("Phase 2").Format.Alignment = MigraDoc.DocumentObjectModel.ParagraphAlignment.Center;
					row.Cells[2].AddParagraph("Phase 3").Format.Alignment = MigraDoc.DocumentObjectModel.ParagraphAlignment.Center;
				}
				else
				{
					paragraph.AddText("L'indice horaire n'est pas calculable dans cette configuration de tensions!");
				}
				//**


				//***  GRILLE COURT CIRCUIT
				// Add a section to the document.
				section = doc.AddSection();
				section.PageSetup = pageSetup.Clone();

				paragraph = section.AddParagraph();
				paragraph.Format.SpaceAfter = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(1);
				paragraph.Format.Alignment = MigraDoc.DocumentObjectModel.ParagraphAlignment.Center;
				paragraph.AddText("COURANT DE COURT CIRCUIT : Icc (A)");
				paragraph.AddLineBreak();
				paragraph.AddText("Courant au primaire du transformateur en court circuit");
				paragraph.AddLineBreak();

				table = section.AddTable();
				table.Borders.Width = 1;
				table.Rows.Alignment = MigraDoc.DocumentObjectModel.Tables.RowAlignment.Center;

				// 6 columns
				table.AddColumn(MigraDoc.DocumentObjectModel.Unit.FromCentimeter(3)).Format.Alignment = MigraDoc.DocumentObjectModel.ParagraphAlignment.Center;
				col1 = table.AddColumn(MigraDoc.DocumentObjectModel.Unit.FromCentimeter(3));
				col1.Format.Alignment = MigraDoc.DocumentObjectModel.ParagraphAlignment.Right;
				col1.RightPadding = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(1);
				col2 = table.AddColumn(MigraDoc.DocumentObjectModel.Unit.FromCentimeter(3));
				col2.Format.Alignment = MigraDoc.DocumentObjectModel.ParagraphAlignment.Right;
				col2.RightPadding = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(1);
				col3 = table.AddColumn(MigraDoc.DocumentObjectModel.Unit.FromCentimeter(3));
				col3.Format.Alignment = MigraDoc.DocumentObjectModel.ParagraphAlignment.Right;
				col3.RightPadding = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(1);
				col4 = table.AddColumn(MigraDoc.DocumentObjectModel.Unit.FromCentimeter(3));
				col4.Format.Alignment = MigraDoc.DocumentObjectModel.ParagraphAlignment.Right;
				col4.RightPadding = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(1);
				var col5 = table.AddColumn(MigraDoc.DocumentObjectModel.Unit.FromCentimeter(4));
				col5.Format.Alignment = MigraDoc.DocumentObjectModel.ParagraphAlignment.Right;
				col5.RightPadding = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(1);

				// header
				row = table.AddRow();
				row.Height = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(0.5);
				row.VerticalAlignment = MigraDoc.DocumentObjectModel.Tables.VerticalAlignment.Center;
				row.Shading.Color = MigraDoc.DocumentObjectModel.Colors.Gray;
				row.Cells[0].AddParagraph("Pos. Régl.");
				row.Cells[1].AddParagraph("Phase 1");
				row.Cells[2].AddParagraph("Phase 2");
				row.Cells[3].AddParagraph("Phase 3");
				row.Cells[4].AddParagraph("Icc Moy");
				row.Cells[5].AddParagraph("Zcc (Ohms)*");

				// table
				pos = 0;
				// One row per short-circuit entry, numbered from 1. Columns 1 to 3 are the phase
				// currents, then their mean, then the impedance derived from the fourth value.
				foreach (var entry in rapport.Current.ShuntEntries)
				{
					pos++;
					row = table.AddRow();
					row.Height = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(0.5);
					row.VerticalAlignment = MigraDoc.DocumentObjectModel.Tables.VerticalAlignment.Center;

					row.Cells[0].AddParagraph(string.Format("{0}", pos));
					row.Cells[1].AddParagraph(string.Format("{0:f2}", entry[0]));
					row.Cells[2].AddParagraph(string.Format("{0:f2}", entry[1]));
					row.Cells[3].AddParagraph(string.Format("{0:f2}", entry[2]));

					// A mean of 0 makes the decimal division in the Zcc cell throw, and the outer
					// catch reports it.
					decimal meanCurrent = (entry[0] + entry[1] + entry[2]) / 3;
					row.Cells[4].AddParagraph(string.Format("{0:f2}", meanCurrent));
					if (rapport.Header.InjectedVoltage.Contains("entre phases"))
					{
						// With phase-to-phase injection the fourth value is divided by √3 in place
						// before use. Example: 1732 becomes about 1000; with currents 10, 10 and
						// 10 the Zcc cell shows 100.0.
						entry[3] /= (decimal)Math.Sqrt(3);
					}
					row.Cells[5].AddParagraph(string.Format("{0:f1}", entry[3] / meanCurrent));
				}

				paragraph = section.AddParagraph();
				paragraph.AddLineBreak();
				paragraph.AddLineBreak();
				paragraph.AddText("* L'impédance de court circuit Zcc est donnée comme indication.");
				//**


				//**  RESISTANCES DE PASSAGE

				// aucun passage de prise pour rapport à une prise
				if(rapport.Current.ShuntEntries.Count > 1)
				{
					// Add a section to the document.
					section = doc.AddSection();
					section.PageSetup = pageSetup.Clone();

					paragraph = section.AddParagraph();
					paragraph.Format.SpaceAfter = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(1);
					paragraph.Format.Alignment = MigraDoc.DocumentObjectModel.ParagraphAlignment.Center;
					paragraph.AddText("RESISTANCES DE PASSAGE DE PRISES : Imin (A)");
					paragraph.AddLineBreak();
					paragraph.AddText("Détection des minima de courant de court circuit aux changements de prises.");
					paragraph.AddLineBreak();
					paragraph.AddText("minima de courant sur une période du signal (20ms pour 50Hz).");
					paragraph.AddLineBreak();
					paragraph.AddLineBreak();

					// Four columns: the tap transition label, then one minimum current per phase.
					table = section.AddTable();
					table.Borders.Width = 1;
					table.Rows.Alignment = MigraDoc.DocumentObjectModel.Tables.RowAlignment.Center;

					// 4 columns
					table.AddColumn(MigraDoc.DocumentObjectModel.Unit.FromCentimeter(3)).Format.Alignment = MigraDoc.DocumentObjectModel.ParagraphAlignment.Center;
					col1 = table.AddColumn(MigraDoc.DocumentObjectModel.Unit.FromCentimeter(3));
					col1.Format.Alignment = MigraDoc.DocumentObjectModel.ParagraphAlignment.Right;
					col1.RightPadding = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(1);
					col2 = table.AddColumn(MigraDoc.DocumentObjectModel.Unit.FromCentimeter(3));
					col2.Format.Alignment = MigraDoc.DocumentObjectModel.ParagraphAlignment.Right;
					col2.RightPadding = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(1);
					col3 = table.AddColumn(MigraDoc.DocumentObjectModel.Unit.FromCentimeter(3));
					col3.Format.Alignment = MigraDoc.DocumentObjectModel.ParagraphAlignment.Right;
					col3.RightPadding = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(1);

					// header
					row = table.AddRow();
					row.Height = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(0.5);
					row.VerticalAlignment = MigraDoc.DocumentObjectModel.Tables.VerticalAlignment.Center;
					row.Shading.Color = MigraDoc.DocumentObjectModel.Colors.Gray;
					row.Cells[0].AddParagraph("Passage");
					row.Cells[1].AddParagraph("Phase 1");
					row.Cells[2].AddParagraph("Phase 2");
					row.Cells[3].AddParagraph("Phase 3");

					// table
					int nbShunt = 0;
					// Each row pairs tap pos with tap pos + 1, so N short-circuit entries give N −
					// 1 rows, labelled "Prise 1 -> 2" and onward.
					for (pos = 0; pos < rapport.Current.ShuntEntries.Count - 1; pos++)
					{
						row = table.AddRow();
						row.Height = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(0.5);
						row.VerticalAlignment = MigraDoc.DocumentObjectModel.Tables.VerticalAlignment.Center;

						row.Cells[0].AddParagraph(string.Format("Prise {0} -> {1}", (pos + 1), (pos + 2)));
						for (int i = 0; i < 3; i++)
						{
							// Average of the descending minimum at the lower tap and the ascending
							// minimum at the next tap. Example: 9.0 and 8.6 give 8.8.
							double lowVal = (rapport.Current.Descending[i, pos, 2] + rapport.Current.Ascending[i, pos + 1, 2]) / 2;
							MigraDoc.DocumentObjectModel.Paragraph para = row.Cells[i + 1].AddParagraph(string.Format("{0:f2}", lowVal));
							// A value at or below 90% of the descending short-circuit current is
							// flagged in bold red and counted. Example: a current of 10 gives a
							// limit of 9, so 8.8 is flagged.
							if (lowVal <= rapport.Current.Descending[i, pos, 1] * 0.9)
							{
								nbShunt++;
								para.Format.Font.Color = MigraDoc.DocumentObjectModel.Colors.Red;
								para.Format.Font.Bold = true;
							}
						}
					}

					// paragraph still refers to this section's heading, so the verdict line is
					// appended under the heading, above the table.
					paragraph.AddLineBreak();
					if (nbShunt == 0)
					{
						paragraph.AddText("Aucun défaut de résistances de passage de prises (> 90% de Icc).");
					}
					else
					{
						paragraph.AddText("Défaut(s) détecté(s) : courant(s) min. faible(s) (< 90% de Icc).");
					}
				}


				//** Generate PDF file (création/rendering/sauvegarde)	
				pdf.PrepareRenderPages();
				pdf.RenderDocument();
				pdf.PdfDocument.Save(fileName);
				File.Delete(path);
				Process.Start(fileName);
			}
			catch (Exception ex)
			{
				System.Windows.MessageBox.Show("Impossible de sauvegarder le rapport : " + ex.Message);
			}
		}


		/// <summary>
		/// The first set flag among phases 2 and 3 wins; with none of them set the result is 1.
		/// Example: { false, true, false } gives 2.
		/// </summary>
		private int PhaseFromRadioButtons()
		{
			int ret = 1;
			if (Phases[1])
				ret = 2;
			else if (Phases[2])
				ret = 3;
			return ret;
		}

		/// <summary>
		/// Sends a measure request built from the voltage type and phase, for example "MTC,3" for
		/// type "C" and phase 3. Replies are routed to MesureReceiver, which is installed before
		/// the send.
		/// </summary>
		private void CommandMTS(object param)
		{
			SerialReceiver = new Action<string>(MesureReceiver);
			string msg = string.Format("MT{0},{1}", SelectedVoltageType, PhaseFromRadioButtons());
			// Old readings are cleared and the line buffer emptied before the send, so a reply
			// that arrives while the send returns is not wiped.
			Array.Clear(MesuredValues, 0, 7);
			OnPropertyChanged("MesuredValues");
			ReceivedMesureText = string.Empty;

			// envoi commande et maj UI
			if (WriteCom(msg + "\r"))
			{
				DebugLog("Envoi de la commande " + msg, LogLevel.Good);
				MeasureStatus = GreenStatus;
				OnPropertyChanged("MeasureStatus");
				AllowSerial = false;
				OnPropertyChanged("AllowSerial");
				AllowARM = true;
				OnPropertyChanged("AllowARM");
			}
		}


		/// <summary>
		/// Sends "FCC" with replies discarded; on a failed write only WriteCom's own error handling
		/// happens.
		/// </summary>
		private void CommandFCC(object param)
		{
			SerialReceiver = new Action<string>(DummyReceiver);

			// envoi commande et maj UI
			if (WriteCom("FCC\r"))
			{
				DebugLog("Envoi de la commande FCC", LogLevel.Good);
			}
		}


		/// <summary>
		/// Same pattern as CommandFCC with "OCC".
		/// </summary>
		private void CommandOCC(object param)
		{
			SerialReceiver = new Action<string>(DummyReceiver);

			// envoi commande et maj UI
			if (WriteCom("OCC\r"))
			{
				DebugLog("Envoi de la commande OCC", LogLevel.Good);
			}
		}


		/// <summary>
		/// Sends "ARM" with replies discarded. On success the measure light goes red and both
		/// serial and ARM controls are enabled again.
		/// </summary>
		private void CommandARM(object param)
		{
			SerialReceiver = new Action<string>(DummyReceiver);

			// envoi commande et maj UI
			if (WriteCom("ARM\r"))
			{
				DebugLog("Envoi de la commande ARM", LogLevel.Good);
				MeasureStatus = RedStatus;
				OnPropertyChanged("MeasureStatus");
				AllowSerial = true;
				OnPropertyChanged("AllowSerial");
				AllowARM = true;
				OnPropertyChanged("AllowARM");
			}
		}


		public void CommandCYC(object param)
		{
			// Switches to the fourth tab, which holds the cycle text box, so the capture is
			// visible while it arrives.
			MainWindow.Tabs.SelectedIndex = 3;
			// Installed before the send so the first reply chunk is captured.
			SerialReceiver = new Action<string>(CycleReceiver);

			// reset du cycle
			ReceivedCycleText = string.Empty;
			OnPropertyChanged("ReceivedCycleText");

			// envoi commande et maj UI
			if (WriteCom("CYC\r"))
			{
				AllowSerial = false;
				OnPropertyChanged("AllowSerial");
				AllowARM = false;
				OnPropertyChanged("AllowARM");
				DebugLog("Envoi de la commande CYC", LogLevel.Good);
				CycleStatus = GreenStatus;
				OnPropertyChanged("CycleStatus");
				// Started only after a successful send; each received chunk restarts it through
				// CycleReceiver.
				CycleTimer.Start();
			}
		}


		/// <summary>
		/// Reads an .rmt file as JSON into an Informations object and replaces Creator, Device and
		/// Compatibility from it. It does not rerun RefreshCompat, so the editable cells keep their
		/// previous state until that command runs.
		/// </summary>
		private void LoadCreator(object param)
		{
			OpenFileDialog dlg = new OpenFileDialog();
			dlg.DefaultExt = "*.rmt";
			dlg.Filter = "Fichiers pdf (*.rmt)|*.rmt|Tous les fichiers(*.*)|*";

			Nullable<bool> result = dlg.ShowDialog();
			if (result == true)
			{
				// A file that does not deserialize is reported and the current setup kept, though
				// change notifications are still raised.
				var filecontent = File.ReadAllText(dlg.FileName);
				var ser = new JavaScriptSerializer();
				try
				{
					var info = ser.Deserialize<Informations>(filecontent);
					Creator = info.Creator;
					Device = info.Device;
					Compatibility = info.Compatibility;
				}
				catch(Exception ex)
				{
					DebugLog("Chargement impossible : " + ex.Message, LogLevel.Bad);
				}
				OnPropertyChanged("Creator");
				OnPropertyChanged("Device");
				OnPropertyChanged("Compatibility");
			}
		}

		/// <summary>
		/// Serializes the current Creator, Device and Compatibility as JSON, overwriting any
		/// existing file at the chosen path.
		/// </summary>
		private void SaveCreator(object param)
		{
			SaveFileDialog dlg = new SaveFileDialog();
			dlg.DefaultExt = "*.rmt";
			dlg.Filter = "Fichiers pdf (*.rmt)|*.rmt|Tous les fichiers(*.*)|*";

			Nullable<bool> result = dlg.ShowDialog();
			if (result == true)
			{
				var ser = new JavaScriptSerializer();
				var info = new Informations();
				info.Creator = Creator;
				info.Device = Device;
				info.Compatibility = Compatibility;

				File.WriteAllText(dlg.FileName, ser.Serialize(info));
				DebugLog("Sauvegarde réussie", LogLevel.Good);
			}
		}


		/// <summary>
		/// Gives a blank installation with both Regleur and Resistance set. The arrays must hold
		/// six entries because every Idx_ constant up to 5 indexes them.
		/// </summary>
		void InitCreator()
		{
			Creator = new Creator();
			Device = new Device();
			Compatibility = new Compatibility();
			Compatibility.Regleur = true;
			Compatibility.Resistance = true;

			// Six entries per column, indexed by the Idx_ constants below, each "0" on a fresh
			// setup.
			Compatibility.Premiere = new string[] { "0", "0", "0", "0", "0", "0" };
			Compatibility.Mediane = new string[] { "0", "0", "0", "0", "0", "0" };
			Compatibility.Derniere = new string[] { "0", "0", "0", "0", "0", "0" };
		}


		/// <summary>
		/// Cell positions within each Compatibility column and each CompatEnabled row; Idx_rapport
		/// (5) is always derived and never typed.
		/// </summary>
		public static readonly int Idx_puissance = 0;
		public static readonly int Idx_primaire = 1;
		public static readonly int Idx_secondaire = 2;
		public static readonly int Idx_courtcircuit = 3;
		public static readonly int Idx_resistance = 4;
		public static readonly int Idx_rapport = 5;

		/// <summary>
		/// Example: with Resistance true and Regleur false, column 0 enables primary, secondary and
		/// resistance and disables power, short-circuit and ratio. Columns 1 and 2 end up fully
		/// disabled, and HideOpacity becomes 100.
		/// </summary>
		private void RefreshCompat(object param)
		{
			// update 'cases cachées'
			for (int i = 0; i < 3; i++)
			{
				CompatEnabled[i][Idx_puissance] = !Compatibility.Resistance;
				CompatEnabled[i][Idx_primaire] = true;
				CompatEnabled[i][Idx_secondaire] = true;
				CompatEnabled[i][Idx_courtcircuit] = !Compatibility.Resistance;
				CompatEnabled[i][Idx_resistance] = Compatibility.Resistance;
				CompatEnabled[i][Idx_rapport] = false;
			}
			for (int i = 0; i < 6; i++)
			{
				// ANDing with Regleur disables every cell of the middle and last columns when it
				// is false, and leaves them as set above when it is true.
				CompatEnabled[1][i] &= Compatibility.Regleur;
				CompatEnabled[2][i] &= Compatibility.Regleur;
			}

			// show/hide computation result
			if(Compatibility.Regleur)
			{
				HideOpacity = 0;
			}
			else
			{
				HideOpacity = 100;
			}

			OnPropertyChanged("HideOpacity");
			OnPropertyChanged("CompatEnabled");
		}

		/// <summary>
		/// An empty or non-numeric cell reads as 0, as in ShowCompat, which reports a point whose
		/// values come out 0 or not finite as NOK and hides it.
		/// </summary>
		private void UpdateCompat(object param)
		{
			// read first column
			double[] valf = new double[6];
			// Only the five typed cells are read; the ratio cell is always overwritten below. Text
			// that does not parse reads as 0.
			double.TryParse(Compatibility.Premiere[Idx_primaire].Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out valf[Idx_primaire]);
			double.TryParse(Compatibility.Premiere[Idx_secondaire].Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out valf[Idx_secondaire]);
			double.TryParse(Compatibility.Premiere[Idx_courtcircuit].Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out valf[Idx_courtcircuit]);
			double.TryParse(Compatibility.Premiere[Idx_puissance].Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out valf[Idx_puissance]);
			double.TryParse(Compatibility.Premiere[Idx_resistance].Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out valf[Idx_resistance]);

			// read middle column
			double[] valm = new double[6];
			double.TryParse(Compatibility.Mediane[Idx_primaire].Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out valm[Idx_primaire]);
			double.TryParse(Compatibility.Mediane[Idx_secondaire].Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out valm[Idx_secondaire]);
			double.TryParse(Compatibility.Mediane[Idx_courtcircuit].Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out valm[Idx_courtcircuit]);
			double.TryParse(Compatibility.Mediane[Idx_puissance].Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out valm[Idx_puissance]);
			double.TryParse(Compatibility.Mediane[Idx_resistance].Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out valm[Idx_resistance]);

			// read final column
			double[] vall = new double[6];
			double.TryParse(Compatibility.Derniere[Idx_primaire].Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out vall[Idx_primaire]);
			double.TryParse(Compatibility.Derniere[Idx_secondaire].Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out vall[Idx_secondaire]);
			double.TryParse(Compatibility.Derniere[Idx_courtcircuit].Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out vall[Idx_courtcircuit]);
			double.TryParse(Compatibility.Derniere[Idx_puissance].Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out vall[Idx_puissance]);
			double.TryParse(Compatibility.Derniere[Idx_resistance].Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out vall[Idx_resistance]);

			// Ratio of primary to secondary, for example 20000 / 400 = 50, formatted with up to
			// three decimals in the current culture.
			Compatibility.Premiere[Idx_rapport] = (valf[Idx_primaire] / valf[Idx_secondaire]).ToString("0.###");
			Compatibility.Mediane[Idx_rapport] = (valm[Idx_primaire] / valm[Idx_secondaire]).ToString("0.###");
			Compatibility.Derniere[Idx_rapport] = (vall[Idx_primaire] / vall[Idx_secondaire]).ToString("0.###");

			// update for 'resistance' false
			if (!Compatibility.Resistance)
			{
				// When Resistance is off, the resistance cell is computed as primary² ×
				// short-circuit / power / 100. Example: 20, 4 and 1 give 400 × 4 / 1 / 100 = 16.
				Compatibility.Premiere[Idx_resistance] = ((valf[Idx_primaire] * valf[Idx_primaire]) * valf[Idx_courtcircuit] / valf[Idx_puissance] / 100).ToString("0.##");
				Compatibility.Mediane[Idx_resistance] = ((valm[Idx_primaire] * valm[Idx_primaire]) * valm[Idx_courtcircuit] / valm[Idx_puissance] / 100).ToString("0.##");
				Compatibility.Derniere[Idx_resistance] = ((vall[Idx_primaire] * vall[Idx_primaire]) * vall[Idx_courtcircuit] / vall[Idx_puissance] / 100).ToString("0.##");
			}

			// update for 'regleur' false
			if (!Compatibility.Regleur)
			{
				// Runs after the derived cells are computed, so without Regleur the middle and
				// last columns, derived cells included, all end up "0".
				for (int i = 0; i < 6; i++)
				{
					// middle
					Compatibility.Mediane[i] = "0";

					// end
					Compatibility.Derniere[i] = "0";
				}
			}

			// changement propagé dans l'interface
			OnPropertyChanged("Compatibility");
		}



		/// <summary>
		/// Called by CycleTimer after 15 s without data. It routes further data to DummyReceiver,
		/// turns the cycle light red, stops the timer and re-enables both serial and ARM controls.
		/// </summary>
		private void dispatcherTimer_Cycle(object sender, EventArgs e)
		{
			SerialReceiver = new Action<string>(DummyReceiver);
			CycleStatus = RedStatus;
			OnPropertyChanged("CycleStatus");
			CycleTimer.Stop();
			AllowSerial = true;
			OnPropertyChanged("AllowSerial");
			AllowARM = true;
			OnPropertyChanged("AllowARM");
		}


		/// <summary>
		/// Minimal ICommand that forwards Execute to a delegate. Its CanExecuteChanged is hooked to
		/// CommandManager.RequerySuggested, so WPF re-queries CanExecute whenever the command
		/// manager suggests it.
		/// </summary>
		public class RelayCommand : ICommand
		{
			private Action<object> execute;

			private Func<object, bool> canExecute;

			public event EventHandler CanExecuteChanged
			{
				add { CommandManager.RequerySuggested += value; }
				remove { CommandManager.RequerySuggested -= value; }
			}

			public RelayCommand(Action<object> execute, Func<object, bool> canExecute = null)
			{
				this.execute = execute;
				this.canExecute = canExecute;
			}

			public bool CanExecute(object parameter)
			{
				// A null canExecute makes the command always executable.
				return this.canExecute == null || this.canExecute(parameter);
			}

			public void Execute(object parameter)
			{
				this.execute(parameter);
			}
		}

		#endregion
	}
}
