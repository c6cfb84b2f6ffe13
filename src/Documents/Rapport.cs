/*
 * Parses a plain-text measurement report into a Rapport object graph. CreateFromString splits the
 * text on carriage returns and finds sections by searching for marker phrases with GetIndexOfText.
 * It fills the Header from labelled lines and the Ratio and no-load current values from the
 * 'MESURES A VIDE:' table. The shunt, Descending and Ascending arrays come from the 'MESURES EN
 * COURT CIRCUIT:' table, which runs to the end of the text. Table rows are colon-separated fields,
 * and the other classes only hold properties.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace IHM_RMT.Documents
{
    class Rapport
    {
        /// <summary>
        /// Returns the index of the first line containing text, or 0 when no line does, so a
        /// missing marker looks the same as a match on the first line and callers apply their
        /// offsets to 0.
        /// </summary>
        private static int GetIndexOfText(string[] lines, string text)
        {
            int index = 0;
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].Contains(text))
                {
                    index = i;
                    break;
                }
            }
            return index;
        }

        public static Rapport CreateFromString(string data)
        {
            Rapport rapport = new Rapport();
            rapport.Creator = new Creator();
            rapport.Header = new Header();
            rapport.Header.Voltages = new decimal[3];
            rapport.Ratio = new Ratio();
            rapport.Ratio.Entries = new List<decimal[]>();
            rapport.Current = new Current();
            rapport.Current.ShuntEntries = new List<decimal[]>();
            rapport.Current.EmptyCurrent = new double[3];
            rapport.Current.Angles = new double[3];
            string[] lines = data.Split(new char[] { '\r' });
            // The no-load table starts three lines after its heading and ends two lines before the
            // short-circuit heading; length counts the lines in between.
            int beginIndex = GetIndexOfText(lines, "MESURES A VIDE:") + 3;
            int endIndex = GetIndexOfText(lines, "MESURES EN COURT CIRCUIT:") - 2;
            int length = endIndex - beginIndex;
            int index = 0;
            string str = string.Empty;
            string[] strArray = null;

            for (int i = 0; i < 3; i++)
            {
                index = GetIndexOfText(lines, "Test Tension Primaire entre phases " + (i + 1));
                // Swapping '.' for ',' lets decimal.Parse, which uses the current culture here,
                // read the value after '=' under a culture whose decimal separator is a comma.
                str = lines[index].Replace('.', ',');
                rapport.Header.Voltages[i] = decimal.Parse(str.Split(new char[] { '=' })[1]);
            }

            index = GetIndexOfText(lines, "Rapport");
            // The device ratio is the text after the last 'V' on the first line containing
            // 'Rapport', with '?' replaced by 'é'.
            strArray = lines[index].Split(new char[] { 'V' });
            rapport.Header.DeviceRatio = strArray[strArray.Length - 1].Trim().Replace('?', 'é');
            rapport.Header.CreationDate = DateTime.Now.ToString("dd/MM/yy à HH:mm:ss");
            index = GetIndexOfText(lines, "Appareil de mesure");
            rapport.Header.Version = lines[index].Trim();
            index = GetIndexOfText(lines, "Version");
            rapport.Header.Version += " ";
            rapport.Header.Version += lines[index].Trim();

            index = GetIndexOfText(lines, "Tensions inject");
            rapport.Header.InjectedVoltage = lines[index].Trim().Replace('?', 'é');
            index = GetIndexOfText(lines, "Tensions mesur");
            rapport.Header.MeasuredVoltage = lines[index].Trim().Replace('?', 'é');

            // One Ratio entry per three table lines, one line per phase of a tap position; the
            // position and phase fields are 1-based and index Entries directly.
            for (int i = 0; i < (length / 3); i++)
            {
                rapport.Ratio.Entries.Add(new decimal[3]);
            }

            for (int i = beginIndex; i < endIndex; i++)
            {
                lines[i] = lines[i].Replace('.', ',');
                strArray = lines[i].Split(new char[] { ':' });

                if (strArray.Length >= 8)
                {
                    int position = int.Parse(strArray[0]);
                    int phase = int.Parse(strArray[1]);
                    decimal voltage1 = decimal.Parse(strArray[2]);
                    decimal voltage2 = decimal.Parse(strArray[3]);
                    // The ratio is the third field over the fourth, e.g. 20000 / 400 = 50.
                    rapport.Ratio.Entries[position - 1][phase - 1] = voltage1 / voltage2;

                    #region ADAPTE PRIMAIRE
                    // Line-to-line injection with line-to-neutral measurement divides the ratio by
                    // √3 (50 becomes about 28.87). The opposite pairing multiplies by √3, and
                    // matching modes leave it unchanged.
                    if (rapport.Header.InjectedVoltage.Contains("entre phases") && rapport.Header.MeasuredVoltage.Contains("entre neutre"))
                    {
                        rapport.Ratio.Entries[position - 1][phase - 1] /= (decimal)Math.Sqrt(3d);
                    }
                    else if (rapport.Header.InjectedVoltage.Contains("entre neutre") && rapport.Header.MeasuredVoltage.Contains("entre phases"))
                    {
                        rapport.Ratio.Entries[position - 1][phase - 1] *= (decimal)Math.Sqrt(3d);
                    }
                    #endregion
                    // Courant à vide.
                    double emptyCurrent;
                    // Only rows whose fifth field parses as a number store a no-load current, add
                    // their last field to Frequency and set MiddlePosition. MiddlePosition
                    // therefore ends as the position of the last such row.
                    if (double.TryParse(strArray[4], out emptyCurrent))
                    {
                        rapport.Current.EmptyCurrent[phase - 1] = emptyCurrent;
                        rapport.Frequency += decimal.Parse(strArray[strArray.Length - 1]);
                        rapport.MiddlePosition = position;
                    }

                    // Angle de déphasage
                    double x, y;
                    if (double.TryParse(strArray[5], out x) && double.TryParse(strArray[6], out y))
                    {
                        // Phase angle in degrees from the sixth and seventh fields, folded into
                        // [0, 360): x = 0, y = -1 gives -90, which is stored as 270.
                        rapport.Current.Angles[phase - 1] = Math.Atan2(y, x) * 180d / Math.PI;
                        if (rapport.Current.Angles[phase - 1] < 0d)
                        {
                            rapport.Current.Angles[phase - 1] += 360d;
                        }
                    }
                }
            }

            // Averages the summed frequencies, which gives the mean only when exactly three rows
            // contributed.
            rapport.Frequency /= 3;
            // The short-circuit table starts three lines after its heading and runs to the last
            // line, with six lines per position, two per phase.
            beginIndex = GetIndexOfText(lines, "MESURES EN COURT CIRCUIT:") + 3;
            endIndex = lines.Length;
            length = endIndex - beginIndex;

            for (int i = 0; i < (length / 6); i++)
            {
                // Slots 0-2 hold per-phase current sums and slot 3 holds the voltage of the first
                // row seen for that position.
                rapport.Current.ShuntEntries.Add(new decimal[4]);
            }

            rapport.Current.Descending = new double[3, (length / 6), 3];
            rapport.Current.Ascending = new double[3, (length / 6), 3];

            for (int i = beginIndex; i < endIndex; i++)
            {
                strArray = lines[i].Split(new char[] { ':' });
                if (strArray.Length >= 7)
                {
                    int position = int.Parse(strArray[0]) - 1;
                    int ph = int.Parse(strArray[1]) - 1;
                    // This section parses with the invariant culture, so '.' is read as the
                    // decimal separator without the swap used in the no-load table.
                    decimal I = decimal.Parse(strArray[4], System.Globalization.CultureInfo.InvariantCulture);
                    decimal W = decimal.Parse(strArray[5], System.Globalization.CultureInfo.InvariantCulture);
                    decimal U = decimal.Parse(strArray[2], System.Globalization.CultureInfo.InvariantCulture);
                    rapport.Current.ShuntEntries[position][ph] += I;
                    if (rapport.Current.ShuntEntries[position][3] == 0)
                    {
                        rapport.Current.ShuntEntries[position][3] = U;
                    }

                    // The first row for a phase and position goes to Descending and later rows go
                    // to Ascending. A slot counts as empty while its stored U is 0, and any third
                    // row overwrites Ascending.
                    if (rapport.Current.Descending[ph, position, 0] == 0d)
                    {
                        rapport.Current.Descending[ph, position, 0] = (double)U;
                        rapport.Current.Descending[ph, position, 1] = (double)I;
                        rapport.Current.Descending[ph, position, 2] = (double)W;
                    }
                    else
                    {
                        rapport.Current.Ascending[ph, position, 0] = (double)U;
                        rapport.Current.Ascending[ph, position, 1] = (double)I;
                        rapport.Current.Ascending[ph, position, 2] = (double)W;
                    }
                }
            }

            for (int i = 0; i < (length / 6); i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    // Halving turns the two summed readings into their mean, e.g. 1.2 and 1.4 give
                    // 1.3; this holds only when there are two rows per phase and position.
                    rapport.Current.ShuntEntries[i][j] /= 2;
                }
            }
            
            return rapport;
        }

        public Creator Creator { get; set; }
        public Header Header { get; set; }
        public Ratio Ratio { get; set; }
        public Current Current { get; set; }
        public decimal Frequency { get; set; }
        public int MiddlePosition { get; set; }
    }

    public class Creator
    {
        public string Company { get; set; }
        public string Name { get; set; }
        public string Phone { get; set; }
        public string Fax { get; set; }
        public string Address { get; set; }
        public string Email { get; set; }
    }

    public class Device
    {
        public string Code { get; set; }
        public string Primary { get; set; }
        public string Secondary { get; set; }
        public string Power { get; set; }
    }

    public class Compatibility
    {
        public bool Regleur { get; set; }
        public bool Resistance { get; set; }
        public IList<string> Premiere { get; set; }
        public IList<string> Mediane { get; set; }
        public IList<string> Derniere { get; set; }
    }

    public class Informations
    {
        public Creator Creator { get; set; }
        public Device Device { get; set; }
        public Compatibility Compatibility { get; set; }
    }

    internal class Header
    {
        public string CreationDate { get; set; }
        public decimal[] Voltages { get; set; }
        public string Version { get; set; }
        public string DeviceRatio { get; set; }
        public string InjectedVoltage { get; set; }
        public string MeasuredVoltage { get; set; }
    }

    internal class Ratio
    {
        public List<decimal[]> Entries { get; set; }
    }

    internal class Current
    {
        public double[] EmptyCurrent { get; set; }
        public List<decimal[]> ShuntEntries { get; set; }
        public double[] Angles { get; set; }
        /// <summary>
        /// [phase, position, U/I/W]
        /// </summary>
        public double[,,] Descending { get; set; }
        /// <summary>
        /// [phase, position, U/I/W]
        /// </summary>
        public double[,,] Ascending { get; set; }
    }

    internal class TabEntry
    {
        public int Position { get; set; }
        public decimal Phase1 { get; set; }
        public decimal Phase2 { get; set; }
        public decimal Phase3 { get; set; }
        public decimal Mean { get; set; }
    }
}
