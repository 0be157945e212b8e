using System;
using System.Collections;
using System.Configuration.Install;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace CommandBar
{
	[System.ComponentModel.RunInstaller( true )]
	public class Installer : System.Configuration.Install.Installer
	{

		private Assembly CommandBarAssembly
		{
			get
			{
				// The full strong name loads only the exact signed version; a version mismatch
				// makes Load throw.
				return AppDomain.CurrentDomain.Load( "RSSbar, Version=1.0.0.0, Culture=neutral, PublicKeyToken=0f636ea4c93aafa0, Custom=null" );
			}		
		}

		protected override void OnCommitted( IDictionary savedState )
		{
			base.OnCommitted ( savedState );

			RegistrationServices reg = new RegistrationServices();
			// Registering only after commit keeps a rolled-back install from leaving the component
			// registered.
			reg.RegisterAssembly( this.CommandBarAssembly, AssemblyRegistrationFlags.None);

			InvalidateExplorerBarsList();
		}

		protected void InvalidateExplorerBarsList ()
		{
			// in order for newly registered explorer bars to show
			// up in the explorer bars menu we need to delete a child key
			// of the Discardable key

			try
			{
				RegistryKey componentCatKey = Registry.CurrentUser.OpenSubKey( "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Discardable\\PostSetup\\Component Categories", true );

				// The Enum subkey, or its category, may already be gone; passing false skips the
				// error, and any other failure here is swallowed by the catch.
				componentCatKey.DeleteSubKey ( "{00021493-0000-0000-C000-000000000046}\\Enum", false );
				componentCatKey.DeleteSubKey ( "{00021494-0000-0000-C000-000000000046}\\Enum", false );
				componentCatKey.Close();
			}
			catch( Exception )
			{}
		}

		public override void Uninstall( IDictionary savedState )
		{
			// Base uninstall runs first, then the component is unregistered and the cached bar
			// list cleared.
			base.Uninstall (savedState);

			RegistrationServices reg = new RegistrationServices();
			reg.UnregisterAssembly( this.CommandBarAssembly );

			InvalidateExplorerBarsList();
		}
		public static void Main()
		{

		}
	}
}
