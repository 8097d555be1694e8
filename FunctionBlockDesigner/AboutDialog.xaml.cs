using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FunctionBlockDesigner
{
	/// <summary>
	/// Interaction logic for AboutDialog.xaml
	/// </summary>
	public partial class AboutDialog : Window
	{
		public AboutDialog()
		{
			this.InitializeComponent();

			Owner = MainWindow.Window;

			this.Background = System.Windows.SystemColors.ControlBrush;

			lblVersion.Content = String.Format( "{0}, Version {1}", "EZ Block Builder", MajorMicroVersion );
			lblPartNumber.Content = "2104003-003";
			lblAppTypePartNumber.Content = AppTypeManager.AppTypesPartNumber;
			lblBuildNumber.Content = BuildNumber;
			try
			{
				double dDays = 0.0;
				double dSeconds = 0.0;

				// Both parts must parse; otherwise the build date label keeps its empty content.
				if (Double.TryParse( BuildNumber, out dDays ) &&
					Double.TryParse( Revision, out dSeconds ))
				{
					DateTime dtt1 = new DateTime( 2000, 1, 1 );
					dtt1 = dtt1.AddDays( dDays );
					// The revision part counts two-second steps since midnight, so a revision of
					// 100 adds 200 seconds, giving 00:03:20.
					dtt1 = dtt1.AddSeconds( dSeconds * 2 );

					lblBuildDate.Content = String.Format( "{0:MM/dd/yyyy h:mm:ss tt}", dtt1 );
				}
			}
			catch (Exception)
			{
				lblBuildDate.Content = "04/14/2011";
			}
		}


		private void Window_Loaded( object sender, RoutedEventArgs e )
		{
			lblTorbeFen.MouseLeftButtonUp += new MouseButtonEventHandler( lblTorbeFen_MouseLeftButtonUp );
		}

		public void lblTorbeFen_MouseLeftButtonUp( object sender, MouseEventArgs e )
		{
			System.Diagnostics.Process.Start( "www.vendor.example" );
		}

		public String BuildNumber
		{
			get
			{
				string strVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
				string[] strItems = strVersion.Split( '.' );

				// If there are at least 3 items, that means the build and revision numbers are present.
				if (strItems.Length > 2)
					return strItems[2];

				// The fallback returns the full version string, which would then fail to parse as
				// a day count.
				return strVersion;
			}
		}

		public String Revision
		{
			get
			{
				string strVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
				string[] strItems = strVersion.Split( '.' );

				// If there are at least 4 items, that means the build and revision numbers are present.
				if (strItems.Length > 3)
					return strItems[3];

				return strVersion;
			}
		}

		/// <summary>
		/// Returns the major.minor.micro version desired for the About dialog. 
		/// </summary>
		public String MajorMicroVersion
		{
			get
			{
				string strVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
				string[] strItems = strVersion.Split( '.' );

				// If there are at least 3 items, that means the build and revision numbers are present.
				if (strItems.Length > 2)
					return string.Format( "{0}.{1}", strItems[0], strItems[1] );

				return strVersion;
			}
		}

		public String FullAssemblyVersion
		{
			get
			{
				string strVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
				string[] strItems = strVersion.Split( '.' );

				// If there are at least 3 items, only the first three are kept
				if (strItems.Length > 2)
					return string.Format( "{0}.{1}.{2}", strItems[0], strItems[1], strItems[2] );

				return strVersion;
			}
		}
	}
}
