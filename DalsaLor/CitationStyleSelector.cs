/*
 * Lets the user pick a citation style from a table filled by BibserverCitationService, optionally
 * narrowed by a search term. The pick is reported through OnStyleSelected and the window then
 * closes. CitationDataSource holds the one list that both the table's row count and
 * CitationsTableDelegate's cell text read, so that list must be replaced before ReloadData is
 * called. The Select, Search and Cancel buttons are wired once in ViewDidLoad.
 */
using AppKit;
using Foundation;
using DalsaLor.Helpers.ViewControls;
using CalroRo.Helpers;
using DalsaLor.Models;
using System;
using System.Collections.Generic;

namespace DalsaLor
{
    public partial class CitationStyleSelector : NSViewController
    {
        /// <summary>
        /// Raised only when Select is pressed with a row chosen; Cancel, or Select with no row,
        /// closes the window without raising it.
        /// </summary>
        public event Action<CitationStyle> OnStyleSelected;

        CitationDataSource data;

        public CitationStyleSelector(IntPtr handle) : base(handle)
        {
        }

        public override void ViewWillAppear()
        {
            base.ViewWillAppear();
            ViewHelper.LockViewMinSize(this);
        }

        public override void ViewDidLoad()
        {
            base.ViewDidLoad();
            data = new CitationDataSource();
            data.Citations = BibserverCitationService.GetStyles();

            txtStatus.StringValue = "Total Styles Available: " + BibserverCitationService.StyleCount;
            tblResults.DataSource = data;
            tblResults.Delegate = new CitationsTableDelegate(data);

            btnSelect.Activated += BtnSelect_Activated;
            btnSearch.Activated += BtnSearch_Activated;
            btnCancel.Activated += BtnCancel_Activated;
        }

        private void BtnSelect_Activated(object sender, EventArgs e)
        {
            // SelectedRow is -1 when nothing is selected, so Citations is only indexed for 0 or
            // more.
            if (tblResults.SelectedRow >= 0)
                OnStyleSelected?.Invoke(data.Citations[(int)tblResults.SelectedRow]);
            this.View.Window.Close();
        }

        private void BtnCancel_Activated(object sender, EventArgs e)
        {
            this.View.Window.Close();
        }

        private void BtnSearch_Activated(object sender, EventArgs e)
        {
            data.Citations.Clear();
            // Replaces the list with the search result; the table delegate holds this same
            // CitationDataSource, so it reads the new list on ReloadData.
            data.Citations = BibserverCitationService.GetStyles(txtSearch.StringValue);
            tblResults.ReloadData();
            txtStatus.StringValue = "Total Styles Available: " + BibserverCitationService.StyleCount;
        }
    }

    public class CitationDataSource : NSTableViewDataSource
    {
        public List<CitationStyle> Citations = new List<CitationStyle>();

        public CitationDataSource()
        {
        }

        public override nint GetRowCount(NSTableView tableView)
        {
            return Citations.Count;
        }
    }

    public class CitationsTableDelegate : NSTableViewDelegate
    {
        const string CellIdentifier = "ProdCell";
        CitationDataSource DataSource;

        public CitationsTableDelegate(CitationDataSource datasource)
        {
            DataSource = datasource;
        }

        public override NSView GetViewForItem(NSTableView tableView, NSTableColumn tableColumn, nint row)
        {
            // Reuses a cell registered under CellIdentifier when the table has one; otherwise it
            // builds a plain, borderless, read-only label with that identifier.
            NSTextField view = (NSTextField)tableView.MakeView(CellIdentifier, this);
            if (view == null)
            {
                view = new NSTextField();
                view.Identifier = CellIdentifier;
                view.BackgroundColor = NSColor.Clear;
                view.Bordered = false;
                view.Selectable = false;
                view.Editable = false;
            }

            // Text is chosen by column title; a column with any other title gets the cell back
            // with whatever text it already held.
            switch(tableColumn.Title)
            {
                case "Citation Name":
                    view.StringValue = DataSource.Citations[(int)row].citationName;
                    break;
            }

            return view;
        }
    }
}
