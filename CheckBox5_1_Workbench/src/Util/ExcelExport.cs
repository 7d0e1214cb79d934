/*
 * Writes lists of users, transponders and parameters to legacy .xls workbooks. Each public export
 * method asks for a target path through a save dialog and builds a one-sheet workbook in the Excel
 * 97–2003 format. It fills row 0 through a matching header helper whose captions come from the
 * language lookup, then writes one row per list item starting at row 1, and saves. Column
 * positions are fixed numbers shared between each header helper and its export loop, so the two
 * must always change together. User date fields pass through ExportDateTime, which blanks a
 * placeholder year.
 */
using CheckBox5_1_Workbench.Data;
using Infragistics.Documents.Excel;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using CheckBox5_1_Workbench.CbLanguage;

namespace CheckBox5_1_Workbench.Util
{
    /// <summary>
    /// Stateless holder of static export routines; no fields are kept between calls, so each export
    /// builds and saves its own workbook from scratch.
    /// </summary>
    class ExcelExport
    {
        #region Export User
        /// <summary>
        /// Fills row 0 with 41 localized captions in columns 0 to 40, in the exact order
        /// ExportUserList writes the user properties. Inserting or moving a caption here without
        /// the same change in the data loop shifts every following column under the wrong heading.
        /// </summary>
        private static void AddUserHeaderRow(Infragistics.Documents.Excel.Worksheet sheet)
        {
            sheet.Rows[0].Cells[0].Value = CbLanguage.CbLanguage.GetText("UserEditTitle");
            sheet.Rows[0].Cells[1].Value = CbLanguage.CbLanguage.GetText("UserEditFirstName");
            sheet.Rows[0].Cells[2].Value = CbLanguage.CbLanguage.GetText("UserEditSecondName");
            sheet.Rows[0].Cells[3].Value = CbLanguage.CbLanguage.GetText("UserEditLastName");
            sheet.Rows[0].Cells[4].Value = CbLanguage.CbLanguage.GetText("UserEditGrade");
            sheet.Rows[0].Cells[5].Value = CbLanguage.CbLanguage.GetText("UserEditDepartment");
            sheet.Rows[0].Cells[6].Value = CbLanguage.CbLanguage.GetText("UserEditRole");
            sheet.Rows[0].Cells[7].Value = CbLanguage.CbLanguage.GetText("UserEditStreet");
            sheet.Rows[0].Cells[8].Value = CbLanguage.CbLanguage.GetText("UserImportLDKZ");
            sheet.Rows[0].Cells[9].Value = CbLanguage.CbLanguage.GetText("UserImportPLZ");
            sheet.Rows[0].Cells[10].Value = CbLanguage.CbLanguage.GetText("UserImportCity");
            sheet.Rows[0].Cells[11].Value = CbLanguage.CbLanguage.GetText("UserEditGender");
            sheet.Rows[0].Cells[12].Value = CbLanguage.CbLanguage.GetText("UserEditPhone1");
            sheet.Rows[0].Cells[13].Value = CbLanguage.CbLanguage.GetText("UserEditPhone2");
            sheet.Rows[0].Cells[14].Value = CbLanguage.CbLanguage.GetText("UserEditPhone3");
            sheet.Rows[0].Cells[15].Value = CbLanguage.CbLanguage.GetText("UserEditMail");
            sheet.Rows[0].Cells[16].Value = CbLanguage.CbLanguage.GetText("UserEditBOS");
            sheet.Rows[0].Cells[17].Value = CbLanguage.CbLanguage.GetText("UserEditDutyNr");
            sheet.Rows[0].Cells[18].Value = CbLanguage.CbLanguage.GetText("UserEditGuard");
            sheet.Rows[0].Cells[19].Value = CbLanguage.CbLanguage.GetText("UserEditProgIndex");
            sheet.Rows[0].Cells[20].Value = CbLanguage.CbLanguage.GetText("UserEditGeo");
            sheet.Rows[0].Cells[21].Value = CbLanguage.CbLanguage.GetText("UserEditPassNr");
            sheet.Rows[0].Cells[22].Value = CbLanguage.CbLanguage.GetText("UserEditDriving");
            sheet.Rows[0].Cells[23].Value = CbLanguage.CbLanguage.GetText("UserEditAbility1");
            sheet.Rows[0].Cells[24].Value = CbLanguage.CbLanguage.GetText("UserEditAbility2");
            sheet.Rows[0].Cells[25].Value = CbLanguage.CbLanguage.GetText("UserEditIsRespiratoryCarrier");
            sheet.Rows[0].Cells[26].Value = CbLanguage.CbLanguage.GetText("UserEditLastExploration");
            sheet.Rows[0].Cells[27].Value = CbLanguage.CbLanguage.GetText("UserEditNextExploration");
            sheet.Rows[0].Cells[28].Value = CbLanguage.CbLanguage.GetText("UserEditLastDrill");
            sheet.Rows[0].Cells[29].Value = CbLanguage.CbLanguage.GetText("UserEditNextDrill");
            sheet.Rows[0].Cells[30].Value = CbLanguage.CbLanguage.GetText("UserEditLastBriefing");
            sheet.Rows[0].Cells[31].Value = CbLanguage.CbLanguage.GetText("UserEditNextBriefing");
            sheet.Rows[0].Cells[32].Value = CbLanguage.CbLanguage.GetText("UserEditLastStressDuty");
            sheet.Rows[0].Cells[33].Value = CbLanguage.CbLanguage.GetText("UserEditNextStressDuty");
            sheet.Rows[0].Cells[34].Value = CbLanguage.CbLanguage.GetText("UserEditFamily");
            sheet.Rows[0].Cells[35].Value = CbLanguage.CbLanguage.GetText("UserEditInsurance");
            sheet.Rows[0].Cells[36].Value = CbLanguage.CbLanguage.GetText("UserEditInsuranceNr");
            sheet.Rows[0].Cells[37].Value = CbLanguage.CbLanguage.GetText("UserEditTallyNr");
            sheet.Rows[0].Cells[38].Value = CbLanguage.CbLanguage.GetText("UserEditTallyName");
            sheet.Rows[0].Cells[39].Value = CbLanguage.CbLanguage.GetText("UserEditTallyDate");
            sheet.Rows[0].Cells[40].Value = CbLanguage.CbLanguage.GetText("UserEditBelonging");
        }
        /// <summary>
        /// Returns true once the workbook has been saved to the chosen path. Returns false when the
        /// dialog is not confirmed, and in that case nothing is built or written. An empty list
        /// still yields a file holding only the header row, while a null list throws when the loop
        /// starts. Exceptions from saving are not caught here and reach the caller.
        /// </summary>
        public static bool ExportUserList(List<DbUserModel> userList)
        {
            SaveFileDialog dlg = new SaveFileDialog();
            // The suggested name starts with the current date as year.month.day, so exports made
            // on different days get distinct names that sort chronologically.
            dlg.FileName = string.Format("{0:yyyy.MM.dd}_CheckBox_User.xls", DateTime.Now);
            dlg.DefaultExt = "xls"; // Default file extension
            dlg.Filter = "Microsoft Excel (.xls)|*.xls"; // Filter files by extension
            // ShowDialog returns a nullable bool. True means the user confirmed a file name, and
            // only then is any workbook created.
            if ((bool)dlg.ShowDialog())
            {
                // The workbook format matches the .xls extension and filter offered by the dialog.
                Workbook book = new Workbook(WorkbookFormat.Excel97To2003);
                Worksheet sheet = book.Worksheets.Add("CheckBox User");
                AddUserHeaderRow(sheet);

                // Data rows start at 1 because row 0 holds the header. Each user advances zeile by
                // one, so the third user in the list lands in row 3.
                int zeile = 1;
                foreach (var user in userList)
                {
                    sheet.Rows[zeile].Cells[0].Value = user.Title;
                    sheet.Rows[zeile].Cells[1].Value = user.FirstName;
                    sheet.Rows[zeile].Cells[2].Value = user.SecondName;
                    sheet.Rows[zeile].Cells[3].Value = user.LastName;
                    sheet.Rows[zeile].Cells[4].Value = user.Grade;
                    sheet.Rows[zeile].Cells[5].Value = user.Department;
                    sheet.Rows[zeile].Cells[6].Value = user.Role;
                    sheet.Rows[zeile].Cells[7].Value = user.Street;
                    sheet.Rows[zeile].Cells[8].Value = user.LDKZ;
                    sheet.Rows[zeile].Cells[9].Value = user.PLZ;
                    sheet.Rows[zeile].Cells[10].Value = user.City;
                    // Gender is exported as a single letter: M when IsMale is true, otherwise F.
                    // No third value is ever written.
                    if (user.IsMale)
                        sheet.Rows[zeile].Cells[11].Value =  "M";
                    else
                        sheet.Rows[zeile].Cells[11].Value = "F";
                    sheet.Rows[zeile].Cells[12].Value = user.Phone1;
                    sheet.Rows[zeile].Cells[13].Value = user.Phone2;
                    sheet.Rows[zeile].Cells[14].Value = user.Phone3;
                    sheet.Rows[zeile].Cells[15].Value = user.Email;
                    sheet.Rows[zeile].Cells[16].Value = user.BOS;
                    sheet.Rows[zeile].Cells[17].Value = user.DutyNr;
                    sheet.Rows[zeile].Cells[18].Value = user.Guard;
                    sheet.Rows[zeile].Cells[19].Value = user.ProgrIndex;
                    sheet.Rows[zeile].Cells[20].Value = user.GeoInformation;
                    sheet.Rows[zeile].Cells[21].Value = user.PassNr;
                    sheet.Rows[zeile].Cells[22].Value = user.DrivingLicence;
                    sheet.Rows[zeile].Cells[23].Value = user.HasAbility1;
                    sheet.Rows[zeile].Cells[24].Value = user.HasAbility2;
                    sheet.Rows[zeile].Cells[25].Value = user.IsRespiratoryCarrier;
                    // The eight date columns, 26 to 33, pass through ExportDateTime so that
                    // placeholder dates appear as empty cells instead of dates in 1900.
                    sheet.Rows[zeile].Cells[26].Value = ExportDateTime(user.LastExploration);
                    sheet.Rows[zeile].Cells[27].Value = ExportDateTime(user.NextExploration);
                    sheet.Rows[zeile].Cells[28].Value = ExportDateTime(user.LastDrill);
                    sheet.Rows[zeile].Cells[29].Value = ExportDateTime(user.NextDrill);
                    sheet.Rows[zeile].Cells[30].Value = ExportDateTime(user.LastBriefing);
                    sheet.Rows[zeile].Cells[31].Value = ExportDateTime(user.NextBriefing);
                    sheet.Rows[zeile].Cells[32].Value = ExportDateTime(user.LastStressDuty);
                    sheet.Rows[zeile].Cells[33].Value = ExportDateTime(user.NextStressDuty);
                    sheet.Rows[zeile].Cells[34].Value = user.Family;
                    sheet.Rows[zeile].Cells[35].Value = user.Insurance;
                    sheet.Rows[zeile].Cells[36].Value = user.InsuranceNr;
                    // Tally columns are only written when a transponder is assigned; otherwise
                    // these three cells stay empty.
                    if (user.Tally != null)
                    {
                        sheet.Rows[zeile].Cells[37].Value = user.Tally.SerialNr;
                        sheet.Rows[zeile].Cells[38].Value = user.Tally.Name;
                        sheet.Rows[zeile].Cells[39].Value = ExportDateTime(user.Tally.AddToUserTimeStamp);
                    }
                    // Column 40 is written for every user, whether or not a tally was written
                    // above.
                    sheet.Rows[zeile].Cells[40].Value = user.OrganisationName;
                    zeile++;
                }
                // The format is set again right before saving, so the file is written as Excel
                // 97–2003, matching the constructor argument and the .xls name.
                book.SetCurrentFormat(WorkbookFormat.Excel97To2003);
                // Writes to the path taken from the dialog after it closed; the caller waits until
                // the whole file is written.
                book.Save(dlg.FileName);
                return true;
            }
            return false;
        }
        #endregion

        #region Export Transponder
        /// <summary>
        /// Follows the same flow as ExportUserList, with seven columns laid out by
        /// AddTransponderHeaderRow. It returns false without writing when the dialog is not
        /// confirmed. Otherwise it writes one row per transponder from row 1 and returns true after
        /// saving.
        /// </summary>
        public static bool ExportTransponderList(List<DbTallyModel> transponderList)
        {
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.FileName = string.Format("{0:yyyy.MM.dd}_CheckBox_Transponder.xls", DateTime.Now);
            dlg.DefaultExt = "xls"; // Default file extension
            dlg.Filter = "Microsoft Excel (.xls)|*.xls"; // Filter files by extension
            if ((bool)dlg.ShowDialog())
            {
                Workbook book = new Workbook(WorkbookFormat.Excel97To2003);
                Worksheet sheet = book.Worksheets.Add("CheckBox Transponder");
                AddTransponderHeaderRow(sheet);

                int zeile = 1;
                foreach (var transponder in transponderList)
                {
                    sheet.Rows[zeile].Cells[0].Value = transponder.SerialNr;
                    sheet.Rows[zeile].Cells[1].Value = transponder.Name; ;
                    sheet.Rows[zeile].Cells[2].Value = transponder.FullUserName;
                    // The time-stamp and expiry columns take the model's ready-made string
                    // properties rather than ExportDateTime, so their text is whatever those
                    // properties produce.
                    sheet.Rows[zeile].Cells[3].Value = transponder.GetAddToUserTimeStampString;
                    sheet.Rows[zeile].Cells[4].Value = transponder.GetRemoveFromUserTimeStampString;
                    sheet.Rows[zeile].Cells[5].Value = transponder.GetExpireyString;
                    // LastSeen is written unchanged under the seventh header column, whose caption
                    // is looked up with the BoxAdminProgDate key.
                    sheet.Rows[zeile].Cells[6].Value = transponder.LastSeen;
                    zeile++;
                }
                book.SetCurrentFormat(WorkbookFormat.Excel97To2003);
                book.Save(dlg.FileName);
                return true;
            }
            return false;
        }
        #endregion

        #region Export Parameter
        /// <summary>
        /// Parameter export follows the same dialog, header, rows-from-1 and save sequence, with
        /// eleven columns, 0 to 10, matching AddParameterHeaderRow. True means a file was saved;
        /// false means the dialog was not confirmed.
        /// </summary>
        public static bool ExportParameterList(List<DbParameterModel> parList)
        {
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.FileName = string.Format("{0:yyyy.MM.dd}_CheckBox_Parameter.xls", DateTime.Now);
            dlg.DefaultExt = "xls"; // Default file extension
            dlg.Filter = "Microsoft Excel (.xls)|*.xls"; // Filter files by extension
            if ((bool)dlg.ShowDialog())
            {
                Workbook book = new Workbook(WorkbookFormat.Excel97To2003);
                Worksheet sheet = book.Worksheets.Add("CheckBox Parameter");
                AddParameterHeaderRow(sheet);

                int zeile = 1;
                foreach (var par in parList)
                {
                    // The three organisation values sit in columns 2 to 4, under captions looked
                    // up with the ParameterUseOrg1 to ParameterUseOrg3 keys.
                    sheet.Rows[zeile].Cells[0].Value = par.ParameterNr;
                    sheet.Rows[zeile].Cells[1].Value = par.Value;
                    sheet.Rows[zeile].Cells[2].Value = par.OrganisationValue;
                    sheet.Rows[zeile].Cells[3].Value = par.OrganisationValue2;
                    sheet.Rows[zeile].Cells[4].Value = par.OrganisationValue3;
                    sheet.Rows[zeile].Cells[5].Value = par.DefaultValue; ;
                    sheet.Rows[zeile].Cells[6].Value = par.MinValue;
                    sheet.Rows[zeile].Cells[7].Value = par.MaxValue;
                    sheet.Rows[zeile].Cells[8].Value = par.Attribut;
                    sheet.Rows[zeile].Cells[9].Value = par.ParameterGroup;
                    sheet.Rows[zeile].Cells[10].Value = par.Description;
                    zeile++;
                }
                book.SetCurrentFormat(WorkbookFormat.Excel97To2003);
                book.Save(dlg.FileName);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Writes the eleven parameter captions into row 0. Their order must stay aligned with the
        /// cell indexes in the ExportParameterList loop.
        /// </summary>
        private static void AddParameterHeaderRow(Infragistics.Documents.Excel.Worksheet sheet)
        {
            sheet.Rows[0].Cells[0].Value = CbLanguage.CbLanguage.GetText("ParameterNr");
            sheet.Rows[0].Cells[1].Value = CbLanguage.CbLanguage.GetText("ParameterValue");
            sheet.Rows[0].Cells[2].Value = CbLanguage.CbLanguage.GetText("ParameterUseOrg1");
            sheet.Rows[0].Cells[3].Value = CbLanguage.CbLanguage.GetText("ParameterUseOrg2");
            sheet.Rows[0].Cells[4].Value = CbLanguage.CbLanguage.GetText("ParameterUseOrg3");
            sheet.Rows[0].Cells[5].Value = CbLanguage.CbLanguage.GetText("ParameterDefaultPara");
            sheet.Rows[0].Cells[6].Value = CbLanguage.CbLanguage.GetText("ParameterMin");
            sheet.Rows[0].Cells[7].Value = CbLanguage.CbLanguage.GetText("ParameterMax");
            sheet.Rows[0].Cells[8].Value = CbLanguage.CbLanguage.GetText("ParameterAttribut");
            sheet.Rows[0].Cells[9].Value = CbLanguage.CbLanguage.GetText("ParameterParGroup");
            sheet.Rows[0].Cells[10].Value = CbLanguage.CbLanguage.GetText("ParameterDescription");
        }
        #endregion

        /// <summary>
        /// Writes the seven transponder captions into row 0, columns 0 to 6, in the order used by
        /// ExportTransponderList.
        /// </summary>
        private static void AddTransponderHeaderRow(Infragistics.Documents.Excel.Worksheet sheet)
        {
            sheet.Rows[0].Cells[0].Value = CbLanguage.CbLanguage.GetText("BoxAdminSerial");
            sheet.Rows[0].Cells[1].Value = CbLanguage.CbLanguage.GetText("BoxAdminTallyName");
            sheet.Rows[0].Cells[2].Value = CbLanguage.CbLanguage.GetText("BoxAdminTallyUserName");
            sheet.Rows[0].Cells[3].Value = CbLanguage.CbLanguage.GetText("BoxAdminTallyAddToUser");
            sheet.Rows[0].Cells[4].Value = CbLanguage.CbLanguage.GetText("BoxAdminTallyRemoveFromUser");
            sheet.Rows[0].Cells[5].Value = CbLanguage.CbLanguage.GetText("BoxAdminExpiryDate");
            sheet.Rows[0].Cells[6].Value = CbLanguage.CbLanguage.GetText("BoxAdminProgDate");
        }
        /// <summary>
        /// Returns an object so that a cell can receive either a real DateTime or an empty string.
        /// A value whose year is 1900 counts as not set and yields an empty string. A value in any
        /// other year is returned unchanged and stored as a date.
        /// </summary>
        private static Object ExportDateTime(DateTime dateTime)
        {
            // Only the year is compared, so every day and time in 1900 is blanked, not just a
            // single marker value.
            if (dateTime.Year == 1900)
            {
                return "";
            }
            return dateTime;
        }
    }
}
