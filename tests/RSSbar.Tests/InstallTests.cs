/*
 * Checks the band's COM registration functions and the installer's clearing of the bars list
 * against the live registry. Each test first creates the keys that its code expects to find, calls
 * that code by reflection or through a subclass, and reads the registry back. It deletes what it
 * created in a finally block. The tests need write access to the classes root, the local machine
 * hive and the current user hive.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using SampleBars;
using Xunit;

namespace RSSbar.Tests
{
	public class InstallTests
	{
		/// <summary>
		/// Toolbars are listed here as values named by their braced class id.
		/// </summary>
		const string ToolbarList = "Software\\Microsoft\\Internet Explorer\\Toolbar";
		const string Categories = "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Discardable\\PostSetup\\Component Categories";
		/// <summary>
		/// Bar category ids; registration is expected under the second one, and invalidation clears
		/// the cached list of both.
		/// </summary>
		static readonly string[] BarCategories = { "{00021493-0000-0000-C000-000000000046}", "{00021494-0000-0000-C000-000000000046}" };

		/// <summary>Calls the function with the attribute, as RegistrationServices does.</summary>
		static void CallFunction(Type attribute)
		{
			// FlattenHierarchy also finds static functions declared on a base class; Single throws
			// if no method, or more than one, carries the attribute.
			typeof(RSSBar).GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)
				.Single(m => m.IsDefined(attribute, false)).Invoke(null, new object[] { typeof(RSSBar) });
		}

		[Fact]
		public void RegistrationWritesTheBandKeysAndUnregistrationRemovesOnlyThose()
		{
			// The "B" format gives the braced form used in registry key and value names.
			string guid = typeof(RSSBar).GUID.ToString("B");
			string clsid = "CLSID\\" + guid;
			// What RegisterAssembly writes itself before it calls the function.
			Registry.ClassesRoot.CreateSubKey(clsid + "\\InprocServer32").Close();
			try
			{
				CallFunction(typeof(ComRegisterFunctionAttribute));
				using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(clsid))
				{
					Assert.Equal("RSSbar", key.GetValue(""));
					Assert.Equal("RSS Aggregator in the tool bar", key.GetValue("HelpText"));
					Assert.NotNull(key.OpenSubKey("Implemented Categories\\" + BarCategories[1]));
				}
				using (RegistryKey toolbars = Registry.LocalMachine.OpenSubKey(ToolbarList))
					Assert.Equal("RSSbar", toolbars.GetValue(guid));

				CallFunction(typeof(ComUnregisterFunctionAttribute));
				using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(clsid))
				{
					// Unregistration removes only what registration added, so the pre-created
					// InprocServer32 key survives.
					Assert.NotNull(key.OpenSubKey("InprocServer32"));
					Assert.Null(key.GetValue(""));
					Assert.Null(key.GetValue("HelpText"));
					Assert.Null(key.OpenSubKey("Implemented Categories\\" + BarCategories[1]));
				}
				using (RegistryKey toolbars = Registry.LocalMachine.OpenSubKey(ToolbarList))
					Assert.Null(toolbars.GetValue(guid));
			}
			finally
			{
				// The false argument keeps cleanup from throwing when the key is already gone, and
				// finally runs it even after a failed assert.
				Registry.ClassesRoot.DeleteSubKeyTree(clsid, false);
			}
		}

		/// <summary>
		/// Subclassing gives the test access to the protected InvalidateExplorerBarsList.
		/// </summary>
		class Installer : CommandBar.Installer
		{
			public void Invalidate()
			{
				InvalidateExplorerBarsList();
			}
		}

		[Fact]
		public void InvalidatingTheBarsListDeletesTheEnumKeysOfBothCategories()
		{
			// Create the Enum keys first, so their removal can be observed.
			foreach (string category in BarCategories)
				Registry.CurrentUser.CreateSubKey(Categories + "\\" + category + "\\Enum").Close();
			try
			{
				new Installer().Invalidate();
				foreach (string category in BarCategories)
					using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Categories + "\\" + category))
						Assert.Empty(key.GetSubKeyNames());
			}
			finally
			{
				// Removes both category trees even when an assert failed.
				foreach (string category in BarCategories)
					Registry.CurrentUser.DeleteSubKeyTree(Categories + "\\" + category, false);
			}
		}
	}
}
