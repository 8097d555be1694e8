/*
 * Dialog for editing the instance names of one profile list item. On load it copies the item's
 * names into the list view and into a snapshot list. Add and Delete change both the list view and
 * the item's InstanceNames collection as they go. OK rewrites the collection from the list view,
 * while Cancel restores it from the snapshot, so the collection is changed in place either way.
 * The list is capped at 255 entries by the add count check and by disabling the add controls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace FunctionBlockDesigner
{
	/// <summary>
	/// Interaction logic for ProfileInstanceNameWindow.xaml
	/// </summary>

	public partial class ProfileInstanceNameWindow : Window
	{
		#region Properties
		public ProfileListViewDataItem InstanceDataItem
		{
			get
			{
				return m_plvdi;
			}
		}
		#endregion

		#region Construction
		public ProfileInstanceNameWindow(ProfileListViewDataItem plvdi)
		{
			m_plvdi = plvdi;

			InitializeComponent();
			Owner = (Window)MainWindow.Window;
		}
		#endregion

		#region Update
		private void Window_Loaded(object sender, RoutedEventArgs e)
		{

			try
			{
				lblApplicationType.Text =  m_plvdi.AppName;
				// A null InstanceNames only changes the label here; the loop below then throws,
				// and the catch closes the dialog with DialogResult false.
				if (m_plvdi.InstanceNames != null)
				{
					lblNumberOfInstances.Text = m_plvdi.InstanceNames.Count.ToString();
				}
				else
				{
					lblNumberOfInstances.Text = "N/A";
				}

				uint uiIndex = 0;
				foreach (string strName in m_plvdi.InstanceNames)
				{
					// The snapshot taken here is what Cancel copies back.
					m_lstOriginalInstanceList.Add(strName);

					lvInstances.Items.Add(new InstanceNameItem(uiIndex, strName));
					uiIndex++;
				}
			
				btnDelete.IsEnabled = false;
				ProcessAddButtonAvailability();
			}
			catch (Exception ex)
			{
				Console.WriteLine("Unable to launch profile name change window: {0}", ex);
				DialogResult = false;
				Close();
			}
		}
		#endregion // Update

		#region Events
	
		#region Data
		private void btnAdd_Click(object sender, RoutedEventArgs e)
		{
			// This is the room left under the 255 cap. With 250 items only 1 to 5 may be added;
			// any other number, or text that is not an unsigned number, shows the message instead.
			uint uiMaxInstanceItemsCanBeAdded = (uint) (255 - lvInstances.Items.Count);
			uint uiNumItemsToAdd = 1;
			bool bValidValueInTextBox = UInt32.TryParse(tbNumToAdd.Text, out uiNumItemsToAdd);

			if (bValidValueInTextBox)
			{
				if (uiNumItemsToAdd < 1 || uiNumItemsToAdd > uiMaxInstanceItemsCanBeAdded)
				{
					bValidValueInTextBox = false;
				}
			}
			
			if (bValidValueInTextBox)
			{
				for (uint i = 0; i < uiNumItemsToAdd; i++ )
				{
					lvInstances.Items.Add(new InstanceNameItem((uint) lvInstances.Items.Count, "Unnamed"));
					// New rows show "Unnamed" while the collection receives an empty string. Each
					// row's index is the list count before it is added, so numbering continues
					// from the end.
					InstanceDataItem.InstanceNames.Add(String.Empty);
				}
			}
			else
			{
				MessageBox.Show(String.Format("Please enter a value between 1 and {0} in order to add new instance items", uiMaxInstanceItemsCanBeAdded),
				"EZ Block Builder",
				MessageBoxButton.OK,
				MessageBoxImage.Hand);
			}


			ProcessAddButtonAvailability();
			if (lvInstances.Items != null)
			{
				lblNumberOfInstances.Text = lvInstances.Items.Count.ToString();
			}
			else
			{
				lblNumberOfInstances.Text = "N/A";
			}

			lvInstances.BeginInit();

			lvInstances.EndInit();
		}

		private void btnDelete_Click(object sender, RoutedEventArgs e)
		{
			// Gather up the selected items.
			List<InstanceNameItem> lstRemoveList = new List<InstanceNameItem>();

			// Selected items are copied out first because removing them while enumerating
			// SelectedItems would change the collection being enumerated.
			foreach (object oItem in lvInstances.SelectedItems)
			{
				InstanceNameItem inii = oItem as InstanceNameItem;
				lstRemoveList.Add(inii);
			}

			// Remove each item from the list view.
			foreach (InstanceNameItem inii in lstRemoveList)
			{
				lvInstances.Items.Remove(inii);
			}

			// Update the underlying collection
			UInt32 uiNewInstance = 0;
			
			// Clear out the existing names
			InstanceDataItem.InstanceNames.Clear();

			// Collect the next batch of names
			foreach (object oItem in lvInstances.Items)
			{
				// The collection is rebuilt from the remaining rows, and each row is renumbered
				// from 0 so instance numbers stay contiguous after removals.
				InstanceDataItem.InstanceNames.Add((oItem as InstanceNameItem).Name);

				// Ensure the instance UI property is correct
				(oItem as InstanceNameItem).Instance = uiNewInstance;
				uiNewInstance++;
			}

			ProcessAddButtonAvailability();
			if (lvInstances.Items != null)
			{
				lblNumberOfInstances.Text = lvInstances.Items.Count.ToString();
			}
			else
			{
				lblNumberOfInstances.Text = "N/A";
			}

			lvInstances.BeginInit();
		
			lvInstances.EndInit();
		}
		
		private void btnOK_Click(object sender, RoutedEventArgs e)
		{
			// Update the underlying collection
			InstanceDataItem.InstanceNames.Clear();

			// The collection ends up in row order, holding each row's current Name.
			foreach (object oItem in lvInstances.Items)
			{
				InstanceDataItem.InstanceNames.Add((oItem as InstanceNameItem).Name);
			}

			DialogResult = true;
			Close();
		}

		private void btnCancel_Click(object sender, RoutedEventArgs e)
		{
			// Puts back the names captured on load, undoing any adds or deletes made since.
			m_plvdi.InstanceNames.Clear();

			foreach (string strOrigInstanceName in m_lstOriginalInstanceList)
			{
				InstanceDataItem.InstanceNames.Add(strOrigInstanceName);
			}

			DialogResult = false;
			Close();
		}

		private void InstanceName_GotFocus(object sender, RoutedEventArgs e)
		{

		}
		#endregion

		#region Selection
		private void lvInstances_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (lvInstances.SelectedItems.Count > 0)
			{
				btnDelete.IsEnabled = true;
			}
			else
			{
				btnDelete.IsEnabled = false;
			}
		}
		#endregion // Selection events

		#endregion // Events

		#region Implementation
		protected void ProcessAddButtonAvailability()
		{
			// At 255 rows both the add button and the count box are disabled; below that both are
			// enabled again, for example after a delete.
			if (lvInstances.Items.Count >= 255)
			{
				btnAdd.IsEnabled = false;
				tbNumToAdd.IsEnabled = false;
			}
			else
			{
				btnAdd.IsEnabled = true;
				tbNumToAdd.IsEnabled = true;
			}
		}
		#endregion // ProfileInstanceNameWindow_Implementation

		#region Fields
		protected ProfileListViewDataItem m_plvdi = null;
		protected List<string> m_lstOriginalInstanceList = new List<string>();
		#endregion // Fields
	}
}
