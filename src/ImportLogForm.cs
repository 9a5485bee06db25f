/*
 * Lists the 100 newest import records in a read-only grid and undoes the one the user selects.
 * Restore reads the record's Ids (comma-separated product codes), OldData (semicolon-separated,
 * pipe-delimited old values) and DocNo. It then deletes the listed products, writes back the old
 * prices, quantities and stock, and deletes the rows for that document number. Finally it marks
 * the record restored and calls Load again. Restore reads grid cells by position, so it depends on
 * the column order Load builds: cell 0 is the ID and cell 4 the status.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace FenlaLor
{
    internal class ImportLogForm : Form
    {
        private DataGridView dgv;
        private Label lblMsg;

        public ImportLogForm()
        {
            Text = "导入记录"; StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(760, 520);
            Font = new Font("Microsoft YaHei", 10); MinimizeBox = false;

            dgv = new DataGridView(); dgv.SetBounds(12, 12, 736, 380); dgv.AllowUserToAddRows = false;
            dgv.ReadOnly = true; dgv.RowHeadersVisible = false; dgv.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dgv.MultiSelect = false; dgv.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            Controls.Add(dgv);

            var btn = new Button(); btn.Text = "恢复 (撤销本次导入)"; btn.SetBounds(12, 400, 300, 40);
            btn.BackColor = Color.FromArgb(192, 57, 43); btn.ForeColor = Color.White; btn.FlatStyle = FlatStyle.Flat;
            btn.Click += (a, b) => Restore(); Controls.Add(btn);

            lblMsg = new Label(); lblMsg.SetBounds(12, 448, 736, 60); lblMsg.ForeColor = Color.FromArgb(91, 102, 118);
            Controls.Add(lblMsg);

            // With KeyPreview set, Escape reaches the form's handler even while the grid has
            // focus.
            KeyPreview = true;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); } };
            Load();
            FenlaLor.Fit.Enable(this);
        }

        private void Load()
        {
            // Columns are rebuilt on every call, so reloading after a restore does not add
            // duplicate columns.
            dgv.Columns.Clear();
            dgv.Columns.Add("id", "编号"); dgv.Columns[0].FillWeight = 50;
            dgv.Columns.Add("time", "时间"); dgv.Columns[1].FillWeight = 140;
            dgv.Columns.Add("file", "文件"); dgv.Columns[2].FillWeight = 200;
            dgv.Columns.Add("added", "新增商品"); dgv.Columns[3].FillWeight = 80;
            dgv.Columns.Add("status", "状态"); dgv.Columns[4].FillWeight = 80;
            dgv.Columns.Add("doc", "进货单"); dgv.Columns[5].FillWeight = 100;
            dgv.Rows.Clear();
            try
            {
                // Creating the table when it is missing means a database with no import history
                // shows an empty list rather than an error.
                Db.Exec("CREATE TABLE IF NOT EXISTS hiperpos_import (ID INT AUTO_INCREMENT PRIMARY KEY, FechaHora DATETIME, FileName VARCHAR(255), Added INT, Ids TEXT, OldData TEXT, Status VARCHAR(20), DocNo VARCHAR(32) DEFAULT '')");
                // CONVERT turns every field into text, and IFNULL turns null status or document
                // number into "", so all six cells hold strings.
                foreach (var r in Db.Rows("SELECT CONVERT(ID,CHAR(20)), CONVERT(FechaHora,CHAR(30)), FileName, "
                    + "CONVERT(Added,CHAR(20)), IFNULL(Status,''), IFNULL(DocNo,'') FROM hiperpos_import ORDER BY ID DESC LIMIT 100", 6))
                    dgv.Rows.Add(r[0], r[1], r[2], r[3], r[4], r[5]);
                // With AllowUserToAddRows off, Rows.Count equals the number of loaded records.
                lblMsg.Text = "共 " + dgv.Rows.Count + " 条导入记录。选一条点「恢复」= 删除该次导入新增的商品。";
            }
            catch (Exception ex) { lblMsg.Text = "读取失败: " + ex.Message; }
        }

        private void Restore()
        {
            if (dgv.CurrentRow == null) { lblMsg.Text = "请先选择一条记录"; return; }
            string id = Convert.ToString(dgv.CurrentRow.Cells[0].Value);
            // This guard relies on the grid's status text, which is current because the grid is
            // reloaded after each restore.
            if (Convert.ToString(dgv.CurrentRow.Cells[4].Value) == "restored") { lblMsg.Text = "该记录已恢复过"; return; }
            string ids = Db.TextLong("SELECT Ids FROM hiperpos_import WHERE ID=" + id);
            string oldData = Db.TextLong("SELECT OldData FROM hiperpos_import WHERE ID=" + id);
            string doc = ""; try { doc = (Db.Text("SELECT IFNULL(DocNo,'') FROM hiperpos_import WHERE ID=" + id) ?? "").Trim(); } catch { }
            // Both lists must be empty to stop here, so a record that has only a DocNo is also
            // rejected.
            if (ids == "" && oldData == "") { lblMsg.Text = "该记录没有可恢复的数据"; return; }
            if (MessageBox.Show("确定恢复本次导入吗?\r\n(删除新增商品 + 还原更新商品的旧价格/库存" + (doc != "" ? "\r\n并撤销进货单 " + doc : "") + ")", "确认",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

            int removed = 0, failed = 0;
            // 1) 删除新增商品
            if (ids != "")
                foreach (var p in ids.Split(','))
                {
                    // Empty segments are skipped; for example "A1,,B2," yields A1 and B2.
                    string code = p.Trim(); if (code == "") continue;
                    string c = code.Replace("'", "''");
                    try
                    {
                        // The DibujoID is read from articulo before that row is deleted, because
                        // afterwards it can no longer be found. All four deletes share one try, so
                        // a failure counts the code as failed but keeps the deletes already done.
                        int dib; if (int.TryParse(Db.Text("SELECT CONVERT(DibujoID,CHAR(20)) FROM articulo WHERE ArticuloID='" + c + "'"), out dib) && dib > 0) Db.Exec("DELETE FROM dibujo WHERE DibujoID=" + dib);
                        Db.Exec("DELETE FROM articulodibujo WHERE ArticuloID='" + c + "'");
                        Db.Exec("DELETE FROM stock WHERE ArticuloID='" + c + "'");
                        Db.Exec("DELETE FROM articulo WHERE ArticuloID='" + c + "'");
                        removed++;
                    }
                    catch { failed++; }
                }
            // 2) 还原更新商品的旧值
            int reverted = 0;
            if (oldData != "")
                foreach (var it in oldData.Split(';'))
                {
                    if (it == "") continue;
                    // Each entry is code followed by ten values in the order of the SET list
                    // below, the last being stock. Entries with fewer than 11 fields are skipped,
                    // and extra fields are ignored.
                    var f = it.Split('|'); if (f.Length < 11) continue;
                    string code = f[0].Trim(); if (code == "") continue;
                    string c = code.Replace("'", "''");
                    try
                    {
                        Db.Exec("UPDATE articulo SET PrecioDetalle='" + f[1].Replace("'", "''") + "', PrecioCoste='" + f[2].Replace("'", "''")
                          + "', PrecioMayor='" + f[3].Replace("'", "''") + "', PrecioSocio='" + f[4].Replace("'", "''")
                          + "', PrecioInternet='" + f[5].Replace("'", "''") + "', CantidadPorUnidad='" + f[6].Replace("'", "''")
                          + "', CantidadPorUnidad2='" + f[7].Replace("'", "''") + "', ClaseID='" + f[8].Replace("'", "''")
                          + "', EmpresaID='" + f[9].Replace("'", "''") + "' WHERE ArticuloID='" + c + "'");
                        // Stock is restored only for AlmacenID 1.
                        Db.Exec("UPDATE stock SET stock='" + f[10].Replace("'", "''") + "' WHERE ArticuloID='" + c + "' AND AlmacenID=1");
                        // Failed updates are skipped without being added to failed, so the count
                        // shown covers only deletions.
                        reverted++;
                    }
                    catch { }
                }
            // 3) 撤销进货单
            if (doc != "")
            {
                string d = doc.Replace("'", "''");
                // The lines in albaranproveedorarticulo are removed before the matching
                // albaranproveedor row.
                try { Db.Exec("DELETE FROM albaranproveedorarticulo WHERE DocumentoNo='" + d + "'"); Db.Exec("DELETE FROM albaranproveedor WHERE DocumentoNo='" + d + "'"); }
                catch (Exception ex) { lblMsg.Text = "进货单撤销失败: " + ex.Message; }
            }
            // The record is marked restored whatever the counts, and the summary on the next line
            // replaces any document error message set above.
            Db.Exec("UPDATE hiperpos_import SET Status='restored' WHERE ID=" + id);
            lblMsg.Text = "已恢复: 删除 " + removed + " 个新增商品, 还原 " + reverted + " 个更新商品旧值, 失败 " + failed + " 个。";
            Load();
        }
    }
}
