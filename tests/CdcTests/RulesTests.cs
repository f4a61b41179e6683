/*
 * These tests check the Manager's rules without a database. They cover how checking table and
 * column tree nodes activates columns and adds a table to or removes it from an install list, how
 * tracked ordinals become hex bitmasks, how scripts are split on GO lines, and how SQL templates
 * get their placeholders filled. Table builds a Product table that is either fully tracked or
 * untracked. Node wraps it in tree nodes whose events keep the install list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Com.PelreNia.ChangeDataCapture;
using Com.PelreNia.ChangeDataCapture.SchemaInstaller;
using Xunit;

namespace CdcTests
{
    /// <summary>The rules the Manager's jobs rest on, without a database.</summary>
    public class RulesTests
    {
        /// <summary>A table as SourceSchemaFactory builds it: ID (key), Name, Photo (image), Price at ordinal 9.</summary>
        private static SourceTable Table(bool tracked, bool withKey = true)
        {
            // When tracked is true, ID and Name are marked tracked, making them the installed set.
            // Photo, an image column, and Price are never tracked here. Price's ordinal of 9 puts
            // its bit in a second mask byte.
            SourceTable table = new SourceTable("dbo", "Product", tracked);
            table.AddColumn(new SourceColumn("ID", "int", 1) { IsTracked = tracked });
            table.AddColumn(new SourceColumn("Name", "nvarchar", 2) { MaxLength = 50, IsTracked = tracked });
            table.AddColumn(new SourceColumn("Photo", "image", 3));
            table.AddColumn(new SourceColumn("Price", "money", 9));
            if (withKey) table.SetPrimaryKey("ID");
            return table;
        }

        private static TreeNodeTable Node(SourceTable table, List<string> installList)
        {
            TreeNodeTable node = new TreeNodeTable(table);
            foreach (SourceColumn column in table.Columns.Values) node.Nodes.Add(new TreeNodeColumn(column));
            // The list is kept as the Manager keeps it: the identifier is added on the added event
            // and removed on the removed event.
            node.TableAddedStateChanged += t => installList.Add(t.TableIdentifier);
            node.TableRemovedStateChanged += t => installList.Remove(t.TableIdentifier);
            // The initial check state and icon come from the table's state, and the assertions
            // depend on both.
            node.SetNodeCheckedState();
            node.SetNodeIcon();
            return node;
        }

        private static TreeNodeColumn ColumnNode(TreeNodeTable node, string name)
        {
            // An unknown column name throws an ArgumentException that carries the name.
            foreach (TreeNodeColumn column in node.Nodes) if (column.Column.ColumnName == name) return column;
            throw new ArgumentException(name);
        }

        [Fact]
        public void CheckingAnUntrackedTable_ActivatesItsEnabledColumns_AndListsItOnce_UncheckingUnlistsIt()
        {
            List<string> installList = new List<string>();
            SourceTable table = Table(false);
            TreeNodeTable node = Node(table, installList);
            Assert.Equal("DbTblStd.ico", node.ImageKey);

            node.Checked = true;
            node.StateChanged();
            Assert.Equal(new[] { "dbo$Product" }, installList);
            // Checking the table activates ID, Name and Price but leaves out Photo, whose image
            // type cannot be tracked.
            Assert.Equal(new[] { "ID", "Name", "Price" }, table.GetToActivateColNames());
            Assert.False(table.Columns["Photo"].ActivateTracking);
            Assert.Equal("DbTblChanged.ico", node.ImageKey);
            Assert.Equal("DbColDisabled.ico", ColumnNode(node, "Photo").ImageKey);

            // Calling StateChanged again with no change does not add the table a second time.
            node.StateChanged();
            Assert.Single(installList);

            node.Checked = false;
            node.StateChanged();
            Assert.Empty(installList);
            Assert.Equal("DbTblStd.ico", node.ImageKey);
        }

        [Fact]
        public void ATableWithoutPrimaryKey_CanNotBeChecked_NorItsColumns()
        {
            TreeNodeTable node = Node(Table(false, withKey: false), new List<string>());
            // Without a primary key a table cannot be checked, but unchecking it is still allowed.
            Assert.False(node.IsTableStateChangeAllowed(true));
            Assert.True(node.IsTableStateChangeAllowed(false));
            Assert.False(node.IsColumnStateChangeAllowed(ColumnNode(node, "Name")));
            Assert.Equal("DbTblDisabled.ico", node.ImageKey);
        }

        [Fact]
        public void CheckingAColumn_ActivatesThePrimaryKey_WhichThenStaysWhileOtherColumnsAreActive()
        {
            List<string> installList = new List<string>();
            SourceTable table = Table(false);
            TreeNodeTable node = Node(table, installList);
            TreeNodeColumn name = ColumnNode(node, "Name"), key = ColumnNode(node, "ID");

            Assert.False(node.IsColumnStateChangeAllowed(ColumnNode(node, "Photo")));
            Assert.True(node.IsColumnStateChangeAllowed(name));
            name.Checked = true;
            // Checking Name also activates and checks the key and checks the table. The key is
            // then locked while Name stays active.
            node.ColumnStateChanged(name);
            Assert.True(table.PrimaryKey.ActivateTracking);
            Assert.True(key.Checked);
            Assert.True(node.Checked);
            Assert.Equal(new[] { "dbo$Product" }, installList);
            Assert.False(node.IsColumnStateChangeAllowed(key));

            name.Checked = false;
            node.ColumnStateChanged(name);
            // Once Name is unchecked the key may be unchecked too, which unchecks the table and
            // removes it from the list.
            Assert.True(node.IsColumnStateChangeAllowed(key));
            key.Checked = false;
            node.ColumnStateChanged(key);
            Assert.False(node.Checked);
            Assert.Empty(installList);
        }

        [Fact]
        public void ATrackedTable_IsListedWhenDroppedOrChanged_AndUnlistedWhenBackToItsInstalledState()
        {
            List<string> installList = new List<string>();
            SourceTable table = Table(true);
            TreeNodeTable node = Node(table, installList);
            Assert.True(node.Checked);
            // A tracked column shows the included icon, and an untracked one shows the excluded
            // icon.
            Assert.Equal("DbColInc.ico", ColumnNode(node, "Name").ImageKey);
            Assert.Equal("DbColExc.ico", ColumnNode(node, "Price").ImageKey);

            node.Checked = false;
            node.StateChanged();
            // Unchecking a tracked table requests that its tracking be dropped, which lists it for
            // install.
            Assert.True(table.IsDropTrackingRequested());
            Assert.Equal(new[] { "dbo$Product" }, installList);

            node.Checked = true;
            node.StateChanged();
            // Checking it again also activates Price, so it differs from the installed ID and Name
            // and stays listed. Unchecking Price restores the installed set and unlists it.
            Assert.Single(installList);
            TreeNodeColumn price = ColumnNode(node, "Price");
            price.Checked = false;
            node.ColumnStateChanged(price);
            Assert.Empty(installList);
        }

        [Fact]
        public void ATrackedTableWhoseTriggerNamesDroppedColumns_RequiresInstall()
        {
            List<string> installList = new List<string>();
            SourceTable table = Table(true);
            // The orphan is a column the trigger names but the table no longer has.
            table.AddOrphanColumn("Weight");
            TreeNodeTable node = Node(table, installList);
            Assert.Equal("DbTblHasOrphan.ico", node.ImageKey);
            // Only a table with an orphan is flagged and listed. The plain tracked table below is
            // not.
            node.SetInstallRequiredFlag();
            Assert.True(node.IsInstallRequired);
            Assert.Equal(new[] { "dbo$Product" }, installList);

            TreeNodeTable plain = Node(Table(true), new List<string>());
            plain.SetInstallRequiredFlag();
            Assert.False(plain.IsInstallRequired);
        }

        [Fact]
        public void Bitmasks_HoldColumnOrdinalsLowestBitFirst()
        {
            SourceTable table = Table(false);
            table.SetAllActivate(true);
            // Ordinals 1, 2 and 9: bits 0 and 1 of byte 0, bit 0 of byte 1.
            Assert.Equal("0x0301", table.GetToActivateBitmask());
            table.Columns["ID"].StoreSourceColumnOrdinal = 1;
            table.Columns["Name"].StoreSourceColumnOrdinal = 5;
            table.Columns["Price"].StoreSourceColumnOrdinal = 2;
            // Store ordinals 1, 5 and 2 set bits 0, 4 and 1, giving 00010011, which is 0x13.
            Assert.Equal("0x13", table.GetToActivateBitmaskStoreIds());
            // An empty BitArray still gives one zero byte.
            Assert.Equal("0x00", CommonHelper.ConvertToHexadecimal(new BitArray(0)));
            // Only bit 15 is set, so byte 0 is 0x00 and byte 1 is 0x80, which gives "0x0080".
            Assert.Equal("0x0080", CommonHelper.ConvertToHexadecimal(new BitArray(new[] { false, false, false, false, false, false, false, false, false, false, false, false, false, false, false, true })));
            table.SetAllActivate(false);
            // With no active column there is no mask to build, and it throws.
            Assert.Throws<CdcSchemaInstallerException>(() => table.GetToActivateBitmask());
        }

        [Fact]
        public void SplitSqlBatches_SplitsOnLinesHoldingOnlyGo()
        {
            // The 'GO' inside a quoted string on a SELECT line does not split. The lower-case "go"
            // line with surrounding spaces does. \r\n and \n line endings both count, which gives
            // three batches.
            string[] batches = CommonHelper.SplitSqlBatches("CREATE TABLE a (x int)\r\nGO\r\nSELECT 'GO' AS go\n  go  \nPRINT 1");
            Assert.Equal(3, batches.Length);
            Assert.Contains("SELECT 'GO' AS go", batches[1]);
            Assert.Equal("PRINT 1", batches[2].Trim());
        }

        [Fact]
        public void ScriptBuilders_FillThePlaceholders()
        {
            CdcSchemaInstaller installer = new CdcSchemaInstaller("Data Source=s;Initial Catalog=Shop", "Data Source=s;Initial Catalog=Stage", "Data Source=s;Initial Catalog=Store");

            string trigger = installer.BuildCaptureTriggerSql("dbo$Product", "dbo", "Product", new[] { "ID", "a]b" }, "0x03",
                "{triggerPrefix}{tableIdentifier} ON [{tableSchema}].[{tableName}] {dbName} {columnsBitMask} ({columnsList})");
            // dbName is the Initial Catalog of the staging connection string, and the prefix is
            // trCDC__. Each column is bracketed with "]" doubled, so a]b becomes [a]]b], and the
            // list is wrapped in COLUMNLIST markers.
            Assert.Equal("trCDC__dbo$Product ON [dbo].[Product] Stage 0x03 (/*COLUMNLIST*/,[ID],[a]]b]/*COLUMNLIST*/)", trigger);

            string identify = installer.BuildIdentifyChangesSpSql("dbo$Product", new[] { "ID", "Name" }, "{dbName} {sourceRowId}{columnsList}", "ID");
            Assert.StartsWith("Stage ID", identify);
            // The columns list puts every isChanged__ column first, then the del__ columns, then
            // the ins__ columns.
            Assert.True(identify.IndexOf("[isChanged__Name]") < identify.IndexOf("[del__ID]") && identify.IndexOf("[del__Name]") < identify.IndexOf("[ins__ID]"));

            SourceTable table = Table(false);
            // nvarchar(max) reports the length -1, which leaves MaxLength at 0.
            table.AddColumn(new SourceColumn("Note", "nvarchar", 4));
            table.SetAllActivate(true);
            // The types follow the order the columns were added, not their ordinals. MaxLength 50
            // gives nvarchar(50), and 0 gives nvarchar(max). Photo is absent because it is never
            // activated.
            Assert.Equal(new[] { "int", "nvarchar(50)", "money", "nvarchar(max)" }, table.GetToActivateColTypes());
            string stage = installer.BuildInsertedOrDeletedStageTableSql("dbo$Product", new[] { "Name" }, new[] { "nvarchar(50)" }, "{dbName}.{tableIdentifier}{columnsList}");
            // Each column line is four spaces, a comma, the bracketed name and its type, followed
            // by a newline.
            Assert.Equal("Stage.dbo$Product    ,[Name] nvarchar(50)" + Environment.NewLine, stage);
            string addColumns = installer.BuildInsertedOrDeletedStageTableSql("dbo$Product", new[] { "a'b]" }, new[] { "int" }, "{addColumnsList}");
            Assert.Contains("(@stageTable), N'a''b]', 'ColumnId') IS NULL", addColumns);
            // The name is escaped twice. In the N'' literal, a'b] becomes a''b]. In the dynamic
            // ADD clause, it is bracketed as [a'b]]] and its quotes are then doubled.
            Assert.Contains("N' ADD [a''b]]] int NULL')", addColumns);
            // The changed-data table takes the storage database's name, Store.
            Assert.Equal("Store.dbo$Product", installer.BuildChangedDataTableSql("dbo$Product", "{dbName}.{tableIdentifier}"));
            Assert.Equal("[dbo].[trCDC__dbo$Product]", installer.BuildDropTriggerSql("dbo", "dbo$Product", "[{tableSchema}].[{triggerPrefix}{tableIdentifier}]"));

            // An empty column list, or names and types of different lengths, throw an
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => installer.BuildCaptureTriggerSql("dbo$Product", "dbo", "Product", new string[0], "0x03", "x"));
            Assert.Throws<ArgumentException>(() => installer.BuildInsertedOrDeletedStageTableSql("dbo$Product", new[] { "Name" }, new string[0], "x"));
        }
    }
}
