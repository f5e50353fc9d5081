/*
 * Lets the user define a new subsystem of one to three channels that follow the channels already
 * in use, choose mass and Q formulas for it, and send it. The channel-count picker drives the
 * page: the load method offers only counts that keep the total within eight channels. Each change
 * of the picker rebuilds four Q rows and four mass rows, with formula texts numbered from the
 * shared load table in AppShell. Checkbox handlers keep each formula picker enabled only while its
 * box is checked. In two-channel mode they also keep the combined Q row off unless both channel Q
 * rows are on. On Add, the rows are read back as picker indexes (255 for rows not in use), the
 * result is stored in AppShell's next subsystem slot, the page returns to the algorithms page, and
 * only then is the subsystem passed to the data manager.
 */
using System.ComponentModel;

namespace SyvaRel.Views;

public partial class AddNewPodsystemPage : ContentPage
{
	/// <summary>
	/// Converter used only to write the subsystem name into its fixed byte field.
	/// </summary>
	Converts CONVERTS = new Converts();

    /// <summary>
    /// Letters for the combined Q variable, picked by the count of Q variables already used: 0 used
    /// gives Qa and 2 used gives Qc. The six letters cover indexes 0 to 5.
    /// </summary>
    char[] Qchar = new char[] { 'a', 'b', 'c', 'd', 'e', 'f' };

    /// <summary>
    /// Registers the page in AppShell, fills the channel-count picker, then attaches the handlers.
    /// The load runs before AlgoritmCountChenalsBox_PropertyChanged is attached, so the selection
    /// it makes here does not build the formula rows through that handler.
    /// </summary>
    public AddNewPodsystemPage()
	{
        InitializeComponent();

        Title = $"Добавить подсистему ТЭ";
        AppShell.addNewPodsystemPage = this;
        AlgoritmsLoadCountNotUsedChenals();
        // PropertyChanged fires for every property of a control, not only for IsChecked or
        // SelectedIndex. So each handler below recomputes its state from the current values rather
        // than reacting to one particular change.
        AlgoritmCountChenalsBox.PropertyChanged += AlgoritmCountChenalsBox_PropertyChanged;
        AlgoritmAddsCheckBox1.PropertyChanged += AlgoritmAddsCheckBox1_PropertyChanged;
        AlgoritmAddsCheckBox2.PropertyChanged += AlgoritmAddsCheckBox2_PropertyChanged;
        AlgoritmAddsCheckBox3.PropertyChanged += AlgoritmAddsCheckBox3_PropertyChanged;
        AlgoritmAddsCheckBox4.PropertyChanged += AlgoritmAddsCheckBox4_PropertyChanged;
        AlgoritmQCheckBox1.PropertyChanged += AlgoritmQCheckBox1_PropertyChanged;
        AlgoritmQCheckBox2.PropertyChanged += AlgoritmQCheckBox2_PropertyChanged;
        AlgoritmQCheckBox3.PropertyChanged += AlgoritmQCheckBox3_PropertyChanged;
        AlgoritmQCheckBox4.PropertyChanged += AlgoritmQCheckBox4_PropertyChanged;
    }

    /// <summary>
    /// Offers the channel counts that still fit: a count n is listed only while the channels in use
    /// plus n is at most 8. Example: with 6 channels used, Nomer1 is 7 and the items are "1 [t7,
    /// P7, V7]" and "2 [t7, P7, V7] [t8, P8, V8]"; a count of 3 would need channel 9 and is left
    /// out. The method also resets the ambient temperature choice to its first entry.
    /// </summary>
    public void AlgoritmsLoadCountNotUsedChenals()
    {
        Structures.LoadTable LoadTable = AppShell.LoadTable;

        AlgoritmUseTemperatOkrSredu.SelectedIndex = 0;

        AlgoritmCountChenalsBox.Items.Clear();
        // Items was just cleared, so its count adds nothing and Nomer1 is the first channel after
        // those in use.
        int Nomer1 = LoadTable.CountUsedNumberChenal + AlgoritmCountChenalsBox.Items.Count + 1;
        int Nomer2 = Nomer1 + 1;
        int Nomer3 = Nomer1 + 2;

        if (LoadTable.CountUsedNumberChenal + 1 <= 8)
        {
            AlgoritmCountChenalsBox.Items.Add(
                "1 [t" + Nomer1.ToString() + ", P" + Nomer1.ToString() + ", V" + Nomer1.ToString() + "]"
                );
        }
        if (LoadTable.CountUsedNumberChenal + 2 <= 8)
        {
            AlgoritmCountChenalsBox.Items.Add(
                "2 [t" + Nomer1.ToString() + ", P" + Nomer1.ToString() + ", V" + Nomer1.ToString() + "] [t" + Nomer2.ToString() + ", P" + Nomer2.ToString() + ", V" + Nomer2.ToString() + "]"
                );
        }
        if (LoadTable.CountUsedNumberChenal + 3 <= 8)
        {
            AlgoritmCountChenalsBox.Items.Add(
                "3 [t" + Nomer1.ToString() + ", P" + Nomer1.ToString() + ", V" + Nomer1.ToString() + "] [t" + Nomer2.ToString() + ", P" + Nomer2.ToString() + ", V" + Nomer2.ToString() + "] [t" + Nomer3.ToString() + ", P" + Nomer3.ToString() + ", V" + Nomer3.ToString() + "]"
                );
        }

        // With 8 or more channels already used no count is left, and the add button on the
        // algorithms page is turned off. Otherwise the first count is preselected and the button
        // is turned on.
        if (AlgoritmCountChenalsBox.Items.Count == 0)
        {
            AppShell.algoritmsPage.MakeEnableAddSystemButton(false);
        }
        else
        {
            AlgoritmCountChenalsBox.SelectedIndex = 0;
            AppShell.algoritmsPage.MakeEnableAddSystemButton(true);
        }
    }

    /// <summary>
    /// Keeps the mass formula picker of row 1 usable only while its box is checked; the handlers
    /// for rows 2 to 4 do the same for their own rows.
    /// </summary>
    private void AlgoritmAddsCheckBox1_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        AlgoritmMassaComboBox1.IsEnabled = AlgoritmAddsCheckBox1.IsChecked;
    }

    private void AlgoritmAddsCheckBox2_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        AlgoritmMassaComboBox2.IsEnabled = AlgoritmAddsCheckBox2.IsChecked;
    }

    private void AlgoritmAddsCheckBox3_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        AlgoritmMassaComboBox3.IsEnabled = AlgoritmAddsCheckBox3.IsChecked;
    }

    private void AlgoritmAddsCheckBox4_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        AlgoritmMassaComboBox4.IsEnabled = AlgoritmAddsCheckBox4.IsChecked;
    }

    /// <summary>
    /// In two-channel mode (picker index 1), row 3 holds the combined Q built from the Q of both
    /// channels. So once either channel's Q picker is off, the combined row is unchecked as well.
    /// Row 2's handler applies the same rule.
    /// </summary>
    private void AlgoritmQCheckBox1_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        AlgoritmQComboBox1.IsEnabled = AlgoritmQCheckBox1.IsChecked;
        if (AlgoritmCountChenalsBox.SelectedIndex == 1) // 2 ТЭ
        {
            if (!AlgoritmQComboBox1.IsEnabled || !AlgoritmQComboBox2.IsEnabled)
            {
                AlgoritmQCheckBox3.IsChecked = false;
            }
        }
    }

    private void AlgoritmQCheckBox2_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        AlgoritmQComboBox2.IsEnabled = AlgoritmQCheckBox2.IsChecked;
        if (AlgoritmCountChenalsBox.SelectedIndex == 1)  // 2 ТЭ
        {
            if (!AlgoritmQComboBox1.IsEnabled || !AlgoritmQComboBox2.IsEnabled)
            {
                AlgoritmQCheckBox3.IsChecked = false;
            }
        }

    }

    /// <summary>
    /// Refuses to check the combined row in two-channel mode while either channel Q picker is off.
    /// The box is set back to false, which raises this event again; the nested call finds the same
    /// state and makes no further change. The picker's enabled state is set last, so it follows the
    /// corrected box.
    /// </summary>
    private void AlgoritmQCheckBox3_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // With three channels, row 3 is the Q of the third channel itself, so the rule is limited
        // to index 1.
        if (AlgoritmCountChenalsBox.SelectedIndex == 1)  // 2 ТЭ
        {
            if (!AlgoritmQComboBox1.IsEnabled || !AlgoritmQComboBox2.IsEnabled)
            {
                AlgoritmQCheckBox3.IsChecked = false;
            }
        }
        AlgoritmQComboBox3.IsEnabled = AlgoritmQCheckBox3.IsChecked;
    }

    /// <summary>
    /// Row 4 has no rule of its own. It is the combined Q only with three channels, where rows 1 to
    /// 3 are not tied to one another by these handlers.
    /// </summary>
    private void AlgoritmQCheckBox4_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        AlgoritmQComboBox4.IsEnabled = AlgoritmQCheckBox4.IsChecked;
    }

    /// <summary>
    /// Rebuilds all four Q rows and all four mass rows for the chosen count. Each case sets the
    /// visibility of every row and rechecks the visible ones, so switching the count discards
    /// earlier picks, and the checkbox handlers re-enable the pickers. Example with 2 channels, no
    /// Q variable and no mass difference used: Nomer1 = 3, Nomer2 = 4, the combined Q is Qa and the
    /// difference is dGm1.
    /// </summary>
    private void AlgoritmCountChenalsBox_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        Structures.LoadTable LoadTable = AppShell.LoadTable;

        // Zero-based: the count of Q variables already used is the index of the next free letter
        // in Qchar.
        int NextQperemenIndex = LoadTable.CountUsedQperemen;
        // One-based: with no difference variable used, the next one is dGm1.
        int NextDeltaMassaNomer = LoadTable.CountUsedDeltaMassaPeremen + 1;
        // Channel numbers are 1-based and continue after the channels already used. Nomer2 and
        // Nomer3 are the second and third channels of this subsystem.
        int Nomer1 = LoadTable.CountUsedNumberChenal + 1; // +1, т. к. следующий G1
        int Nomer2 = Nomer1 + 1;
        int Nomer3 = Nomer1 + 2;

        // A SelectedIndex of -1 (nothing chosen) gives 0, which matches no case and leaves the
        // rows as they were. The position of each text added below is the index that
        // GetPodSystemaYchetaTY stores, so reordering or inserting items changes what a saved
        // number means.
        switch (AlgoritmCountChenalsBox.SelectedIndex + 1)
        {
            case 1: // 1 ТЭ
                 // Q
                AlgoritmQCheckBox1.IsVisible = true;
                AlgoritmQComboBox1.IsVisible = true;
                GridQ1.IsVisible = true;
                AlgoritmQCheckBox1.IsChecked = true;
                AlgoritmQComboBox1.Items.Clear();
                // With Nomer1 = 3 the two choices read "Q3 = M3 * h3" and "Q3 = M3 * (h3 - hx)".
                AlgoritmQComboBox1.Items.Add(
                    "Q" + Nomer1.ToString()
                    + " = M" + Nomer1.ToString()
                    + " * h" + Nomer1.ToString()
                    );
                AlgoritmQComboBox1.Items.Add(
                    "Q" + Nomer1.ToString()
                    + " = M" + Nomer1.ToString()
                    + " * (h" + Nomer1.ToString() + " - hx)"
                    );
                // Index 0 is preselected, so each visible row starts on its first formula.
                AlgoritmQComboBox1.SelectedIndex = 0;
                // Hidden rows keep their old check state. FormulaIndex still sends 255 for them
                // because it tests their grid's visibility.
                AlgoritmQCheckBox2.IsVisible = false;
                AlgoritmQComboBox2.IsVisible = false;
                GridQ2.IsVisible = false;
                AlgoritmQCheckBox3.IsVisible = false;
                AlgoritmQComboBox3.IsVisible = false;
                GridQ3.IsVisible = false;
                AlgoritmQCheckBox4.IsVisible = false;
                AlgoritmQComboBox4.IsVisible = false;
                GridQ4.IsVisible = false;
                // Массовый расход
                AlgoritmAddsCheckBox1.IsVisible = true;
                AlgoritmMassaComboBox1.IsVisible = true;
                GridMassa1.IsVisible = true;
                AlgoritmAddsCheckBox1.IsChecked = true;
                AlgoritmMassaComboBox1.Items.Clear();
                AlgoritmMassaComboBox1.Items.Add(
                    "M" + Nomer1.ToString()
                    + " = p" + Nomer1.ToString()
                    + "V" + Nomer1.ToString()
                    );
                AlgoritmMassaComboBox1.SelectedIndex = 0;
                AlgoritmMassaComboBox2.IsVisible = false;
                AlgoritmAddsCheckBox2.IsVisible = false;
                GridMassa2.IsVisible = false;
                AlgoritmMassaComboBox3.IsVisible = false;
                AlgoritmAddsCheckBox3.IsVisible = false;
                GridMassa3.IsVisible = false;
                AlgoritmMassaComboBox4.IsVisible = false;
                AlgoritmAddsCheckBox4.IsVisible = false;
                GridMassa4.IsVisible = false;
                break;
            case 2: // 2 ТЭ
                    // Q1
                AlgoritmQCheckBox1.IsVisible = true;
                AlgoritmQComboBox1.IsVisible = true;
                GridQ1.IsVisible = true;
                // Rows 1 and 2 are checked before row 3. In this mode the row 3 handler unchecks
                // row 3 unless both channel Q pickers are already enabled, so checking row 3 first
                // could undo it.
                AlgoritmQCheckBox1.IsChecked = true;
                AlgoritmQComboBox1.Items.Clear();
                AlgoritmQComboBox1.Items.Add(
                    "Q" + Nomer1.ToString()
                    + " = M" + Nomer1.ToString()
                    + " * h" + Nomer1.ToString()
                    );
                AlgoritmQComboBox1.Items.Add(
                    "Q" + Nomer1.ToString()
                    + " = M" + Nomer1.ToString()
                    + " * (h" + Nomer1.ToString() + " - hx)"
                    );
                // Formulas that mention channel Nomer2 are offered only when a second channel
                // exists.
                AlgoritmQComboBox1.Items.Add(
                    "Q" + Nomer1.ToString()
                    + " = M" + Nomer1.ToString()
                    + " * (h" + Nomer1.ToString()
                    + " - h" + Nomer2.ToString() + ")"
                    );
                AlgoritmQComboBox1.Items.Add(
                    "Q" + Nomer1.ToString()
                    + " = (M" + Nomer1.ToString()
                    + " - M" + Nomer2.ToString() + ")"
                    + " * (h" + Nomer1.ToString() + " - hx)"
                    );
                AlgoritmQComboBox1.SelectedIndex = 0;
                //  Q2
                AlgoritmQCheckBox2.IsVisible = true;
                AlgoritmQComboBox2.IsVisible = true;
                GridQ2.IsVisible = true;
                AlgoritmQCheckBox2.IsChecked = true;
                AlgoritmQComboBox2.Items.Clear();
                AlgoritmQComboBox2.Items.Add(
                    "Q" + Nomer2.ToString()
                    + " = M" + Nomer2.ToString()
                    + " * h" + Nomer2.ToString()
                    );
                AlgoritmQComboBox2.Items.Add(
                    "Q" + Nomer2.ToString()
                    + " = M" + Nomer2.ToString()
                    + " * (h" + Nomer2.ToString() + " - hx)"
                    );
                AlgoritmQComboBox2.Items.Add(
                    "Q" + Nomer2.ToString()
                    + " = M" + Nomer2.ToString()
                    + " * (h"
                    + Nomer1.ToString() + " - h"
                    + Nomer2.ToString() + ")"
                    );
                AlgoritmQComboBox2.Items.Add(
                    "Q" + Nomer2.ToString()
                    + " = (M" + Nomer1.ToString()
                    + " - M" + Nomer2.ToString()
                    + ") * (h" + Nomer2.ToString()
                    + " - hx)"
                    );
                AlgoritmQComboBox2.SelectedIndex = 0;
                // Q3
                AlgoritmQCheckBox3.IsVisible = true;
                AlgoritmQComboBox3.IsVisible = true;
                GridQ3.IsVisible = true;
                // This holds because the handlers for rows 1 and 2, run just above, enabled both
                // channel Q pickers.
                AlgoritmQCheckBox3.IsChecked = true;
                AlgoritmQComboBox3.Items.Clear();
                // The combined Q takes the next free letter: with one Q variable used and Nomer1 =
                // 3, it reads "Qb = Q3 + Q4".
                AlgoritmQComboBox3.Items.Add(
                    "Q" + Qchar[NextQperemenIndex].ToString()
                    + " = Q" + Nomer1.ToString()
                    + " + Q" + Nomer2.ToString()
                    );
                AlgoritmQComboBox3.Items.Add(
                    "Q" + Qchar[NextQperemenIndex].ToString()
                    + " = Q" + Nomer1.ToString()
                    + " - Q" + Nomer2.ToString()
                    );
                AlgoritmQComboBox3.Items.Add(
                    "Q" + Qchar[NextQperemenIndex].ToString()
                    + " = Q" + Nomer2.ToString()
                    + " - Q" + Nomer1.ToString()
                    );
                AlgoritmQComboBox3.SelectedIndex = 0;
                // Q4
                AlgoritmQCheckBox4.IsVisible = false;
                AlgoritmQComboBox4.IsVisible = false;
                GridQ4.IsVisible = false;
                // M1
                AlgoritmAddsCheckBox1.IsVisible = true;
                AlgoritmMassaComboBox1.IsVisible = true;
                GridMassa1.IsVisible = true;
                AlgoritmAddsCheckBox1.IsChecked = true;
                AlgoritmMassaComboBox1.Items.Clear();
                AlgoritmMassaComboBox1.Items.Add(
                    "M" + Nomer1.ToString()
                    + " = p" + Nomer1.ToString()
                    + "V" + Nomer1.ToString()
                    );
                // The second choice sets M1 equal to the mass of the second channel; row 2 offers
                // the mirror choice.
                AlgoritmMassaComboBox1.Items.Add(
                    "M" + Nomer1.ToString()
                    + " = M" + Nomer2.ToString()
                    );
                AlgoritmMassaComboBox1.SelectedIndex = 0;
                //  M2
                AlgoritmAddsCheckBox2.IsVisible = true;
                AlgoritmMassaComboBox2.IsVisible = true;
                GridMassa2.IsVisible = true;
                AlgoritmAddsCheckBox2.IsChecked = true;
                AlgoritmMassaComboBox2.Items.Clear();
                AlgoritmMassaComboBox2.Items.Add(
                    "M" + Nomer2.ToString()
                    + " = p" + Nomer2.ToString()
                    + "V" + Nomer2.ToString()
                    );
                AlgoritmMassaComboBox2.Items.Add(
                    "M" + Nomer2.ToString()
                    + " = M" + Nomer1.ToString()
                    );
                AlgoritmMassaComboBox2.SelectedIndex = 0;
                // M3 = dGm
                AlgoritmAddsCheckBox3.IsVisible = true;
                AlgoritmMassaComboBox3.IsVisible = true;
                GridMassa3.IsVisible = true;
                AlgoritmAddsCheckBox3.IsChecked = true;
                AlgoritmMassaComboBox3.Items.Clear();
                AlgoritmMassaComboBox3.Items.Add(
                    "dGm" + NextDeltaMassaNomer.ToString()
                    + " = M" + Nomer1.ToString()
                    + " - M" + Nomer2.ToString()
                    );
                AlgoritmMassaComboBox3.SelectedIndex = 0;
                // M4
                AlgoritmAddsCheckBox4.IsVisible = false;
                AlgoritmMassaComboBox4.IsVisible = false;
                GridMassa4.IsVisible = false;
                break;
            case 3: // 3 ТЭ
                    // Q1
                AlgoritmQCheckBox1.IsVisible = true;
                AlgoritmQComboBox1.IsVisible = true;
                GridQ1.IsVisible = true;
                // With three channels, rows 1 to 3 are per-channel Q and row 4 holds the combined
                // Q. The options that mention Nomer3 appear only in this case.
                AlgoritmQCheckBox1.IsChecked = true;
                AlgoritmQComboBox1.Items.Clear();
                AlgoritmQComboBox1.Items.Add(
                    "Q" + Nomer1.ToString()
                    + " = M" + Nomer1.ToString()
                    + " * h" + Nomer1.ToString()
                    );
                AlgoritmQComboBox1.Items.Add(
                    "Q" + Nomer1.ToString()
                    + " = M" + Nomer1.ToString()
                    + " * (h" + Nomer1.ToString() + " - hx)"
                    );
                AlgoritmQComboBox1.Items.Add(
                    "Q" + Nomer1.ToString()
                    + " = M" + Nomer1.ToString()
                    + " * (h" + Nomer1.ToString()
                    + " - h" + Nomer2.ToString() + ")"
                    );
                AlgoritmQComboBox1.Items.Add(
                    "Q" + Nomer1.ToString()
                    + " = (M" + Nomer1.ToString()
                    + " - M" + Nomer2.ToString() + ")"
                    + " * (h" + Nomer1.ToString() + " - hx)"
                    );
                // Uses the mass of the third channel with the h of the first; row 2 has the
                // matching choice with the h of the second.
                AlgoritmQComboBox1.Items.Add(
                    "Q" + Nomer1.ToString()
                    + " = M" + Nomer3.ToString()
                    + " * (h" + Nomer1.ToString() + " - hx)"
                    );
                AlgoritmQComboBox1.SelectedIndex = 0;
                //  Q2
                AlgoritmQCheckBox2.IsVisible = true;
                AlgoritmQComboBox2.IsVisible = true;
                GridQ2.IsVisible = true;
                AlgoritmQCheckBox2.IsChecked = true;
                AlgoritmQComboBox2.Items.Clear();
                AlgoritmQComboBox2.Items.Add(
                    "Q" + Nomer2.ToString()
                    + " = M" + Nomer2.ToString()
                    + " * h" + Nomer2.ToString()
                    );
                AlgoritmQComboBox2.Items.Add(
                    "Q" + Nomer2.ToString()
                    + " = M" + Nomer2.ToString()
                    + " * (h" + Nomer2.ToString() + " - hx)"
                    );
                // This inserted choice shifts the rest: index 2 of row 2 means "(h1 - h2)" with
                // two channels but "(h2 - h3)" with three, where "(h1 - h2)" moves to index 3.
                AlgoritmQComboBox2.Items.Add(
                    "Q" + Nomer2.ToString()
                    + " = M" + Nomer2.ToString()
                    + " * (h"
                    + Nomer2.ToString() + " - h"
                    + Nomer3.ToString() + ")"
                    );
                AlgoritmQComboBox2.Items.Add(
                    "Q" + Nomer2.ToString()
                    + " = M" + Nomer2.ToString()
                    + " * (h"
                    + Nomer1.ToString() + " - h"
                    + Nomer2.ToString() + ")"
                    );
                AlgoritmQComboBox2.Items.Add(
                    "Q" + Nomer2.ToString()
                    + " = (M" + Nomer1.ToString()
                    + " - M" + Nomer2.ToString()
                    + ") * (h" + Nomer2.ToString()
                    + " - hx)"
                    );
                AlgoritmQComboBox2.Items.Add(
                    "Q" + Nomer2.ToString()
                    + " = M" + Nomer3.ToString()
                    + " * (h" + Nomer2.ToString() + " - hx)"
                    );
                AlgoritmQComboBox2.SelectedIndex = 0;
                // Q3
                AlgoritmQCheckBox3.IsVisible = true;
                AlgoritmQComboBox3.IsVisible = true;
                GridQ3.IsVisible = true;
                AlgoritmQCheckBox3.IsChecked = true;
                AlgoritmQComboBox3.Items.Clear();
                AlgoritmQComboBox3.Items.Add(
                    "Q" + Nomer3.ToString()
                    + " = M" + Nomer3.ToString()
                    + " * h" + Nomer3.ToString()
                    );
                // Row 3 lets M3 pair with the h of any of the three channels, minus hx.
                AlgoritmQComboBox3.Items.Add(
                    "Q" + Nomer3.ToString()
                    + " = M" + Nomer3.ToString()
                    + " * (h" + Nomer1.ToString() + " - hx)"
                    );
                AlgoritmQComboBox3.Items.Add(
                    "Q" + Nomer3.ToString()
                    + " = M" + Nomer3.ToString()
                    + " * (h" + Nomer2.ToString() + " - hx)"
                    );
                AlgoritmQComboBox3.Items.Add(
                    "Q" + Nomer3.ToString()
                    + " = M" + Nomer3.ToString()
                    + " * (h" + Nomer3.ToString() + " - hx)"
                    );
                AlgoritmQComboBox3.SelectedIndex = 0;
                // Q4
                AlgoritmQCheckBox4.IsVisible = true;
                AlgoritmQComboBox4.IsVisible = true;
                GridQ4.IsVisible = true;
                // No handler rule applies to row 4, and SelectedIndex is 2 here, so row 3's rule
                // is inactive too.
                AlgoritmQCheckBox4.IsChecked = true;
                AlgoritmQComboBox4.Items.Clear();
                // With three channels the combined Q moves to the fourth row, because the third
                // row is the channel Q of Nomer3.
                AlgoritmQComboBox4.Items.Add(
                    "Q" + Qchar[NextQperemenIndex].ToString()
                    + " = Q" + Nomer1.ToString()
                    + " + Q" + Nomer2.ToString()
                    );
                AlgoritmQComboBox4.Items.Add(
                    "Q" + Qchar[NextQperemenIndex].ToString()
                    + " = Q" + Nomer2.ToString()
                    + " + Q" + Nomer3.ToString()
                    );
                // Sums and differences over all three channel Q values. All five choices name the
                // same combined letter.
                AlgoritmQComboBox4.Items.Add(
                    "Q" + Qchar[NextQperemenIndex].ToString()
                    + " = Q" + Nomer1.ToString()
                    + " + Q" + Nomer2.ToString()
                    + " + Q" + Nomer3.ToString()
                    );
                AlgoritmQComboBox4.Items.Add(
                    "Q" + Qchar[NextQperemenIndex].ToString()
                    + " = Q" + Nomer1.ToString()
                    + " + Q" + Nomer2.ToString()
                    + " - Q" + Nomer3.ToString()
                    );
                AlgoritmQComboBox4.Items.Add(
                    "Q" + Qchar[NextQperemenIndex].ToString()
                    + " = Q" + Nomer1.ToString()
                    + " - Q" + Nomer2.ToString()
                    + " - Q" + Nomer3.ToString()
                    );
                AlgoritmQComboBox4.SelectedIndex = 0;
                // M1
                AlgoritmAddsCheckBox1.IsVisible = true;
                AlgoritmMassaComboBox1.IsVisible = true;
                GridMassa1.IsVisible = true;
                AlgoritmAddsCheckBox1.IsChecked = true;
                AlgoritmMassaComboBox1.Items.Clear();
                AlgoritmMassaComboBox1.Items.Add(
                    "M" + Nomer1.ToString()
                    + " = p" + Nomer1.ToString()
                    + "V" + Nomer1.ToString()
                    );
                AlgoritmMassaComboBox1.Items.Add(
                    "M" + Nomer1.ToString()
                    + " = M" + Nomer2.ToString()
                    );
                // Sets M1 as the sum of the other two channel masses, a choice offered only in
                // three-channel mode.
                AlgoritmMassaComboBox1.Items.Add(
                    "M" + Nomer1.ToString()
                    + " = M" + Nomer2.ToString()
                    + " + M" + Nomer3.ToString()
                    );
                AlgoritmMassaComboBox1.SelectedIndex = 0;
                //  M2
                AlgoritmAddsCheckBox2.IsVisible = true;
                AlgoritmMassaComboBox2.IsVisible = true;
                GridMassa2.IsVisible = true;
                AlgoritmAddsCheckBox2.IsChecked = true;
                AlgoritmMassaComboBox2.Items.Clear();
                AlgoritmMassaComboBox2.Items.Add(
                    "M" + Nomer2.ToString()
                    + " = p" + Nomer2.ToString()
                    + "V" + Nomer2.ToString()
                    );
                AlgoritmMassaComboBox2.Items.Add(
                    "M" + Nomer2.ToString()
                    + " = M" + Nomer1.ToString()
                    );
                AlgoritmMassaComboBox2.SelectedIndex = 0;
                // M3
                AlgoritmAddsCheckBox3.IsVisible = true;
                AlgoritmMassaComboBox3.IsVisible = true;
                GridMassa3.IsVisible = true;
                AlgoritmAddsCheckBox3.IsChecked = true;
                AlgoritmMassaComboBox3.Items.Clear();
                // Row 3 offers a single formula, so its stored index is either 0 or 255.
                AlgoritmMassaComboBox3.Items.Add(
                    "M" + Nomer3.ToString()
                    + " = p" + Nomer3.ToString()
                    + "V" + Nomer3.ToString()
                    );
                AlgoritmMassaComboBox3.SelectedIndex = 0;
                // M4 = dGm
                AlgoritmAddsCheckBox4.IsVisible = true;
                AlgoritmMassaComboBox4.IsVisible = true;
                GridMassa4.IsVisible = true;
                AlgoritmAddsCheckBox4.IsChecked = true;
                AlgoritmMassaComboBox4.Items.Clear();
                AlgoritmMassaComboBox4.Items.Add(
                    "dGm" + NextDeltaMassaNomer.ToString()
                    + " = M" + Nomer1.ToString()
                    + " - M" + Nomer2.ToString()
                    );
                AlgoritmMassaComboBox4.Items.Add(
                    "dGm" + NextDeltaMassaNomer.ToString()
                    + " = M" + Nomer3.ToString()
                    );
                AlgoritmMassaComboBox4.SelectedIndex = 0;
                break;
        }
    }

    // ------------  Выход на страницу Algoritms

    private async Task GotoAlgoritmsPage()
    {
        // The "//" prefix makes the route absolute in Shell, so the target page replaces the
        // current navigation stack instead of being pushed onto it.
        await Shell.Current.GoToAsync("//AlgoritmsPage");   // abs
    }

    private void CancelButton_Clicked(object sender, EventArgs e)
    {
        // Not awaited: the handler returns at once and the navigation completes on its own.
        GotoAlgoritmsPage();
    }

    /// <summary>
    /// Sends the new subsystem (command 15) once the algorithms page is back on screen, because
    /// DataManager handles the reply only while that page is the current one.
    /// </summary>
    private async void AddButton_Clicked(object sender, EventArgs e)
    {
        Structures.PodSystemaYchetaTY podSystemaYchetaTY = GetPodSystemaYchetaTY();
        // The reload after the reply does not read the subsystems again (command 5), so the new
        // one is kept in the slot it takes; it counts only once the device's count includes it.
        AppShell.PodSystemaYchetaTY[AppShell.LoadTable.CountPodSystemsYchetaTY] = podSystemaYchetaTY;
        // Awaiting here, unlike the Cancel handler, is what makes the page switch finish before
        // the send.
        await GotoAlgoritmsPage();
        AppShell.dataManager.AlgoritmsAddPodSystemaYchetaTY(podSystemaYchetaTY);
    }

    /// <summary>
    /// The subsystem as the page sets it: it takes the first free channels, and each formula row
    /// gives the chosen index, or 255 where the row is hidden or unchecked.
    /// </summary>
    private unsafe Structures.PodSystemaYchetaTY GetPodSystemaYchetaTY()
    {
        Structures.PodSystemaYchetaTY podSystemaYchetaTY = new Structures.PodSystemaYchetaTY();
        // The name buffer holds 18 bytes of UTF-8, so a longer name loses its last characters.
        string name = AlgoritmNameTextBox.Text ?? "";
        while (System.Text.Encoding.UTF8.GetByteCount(name) > 18) name = name.Substring(0, name.Length - 1);
        CONVERTS.GetUniFixedBytesFromString(name, podSystemaYchetaTY.Name, 0, 18);
        // Picker index 0, 1 or 2 becomes a count of 1, 2 or 3 channels.
        podSystemaYchetaTY.CountChenals[0] = (byte)(AlgoritmCountChenalsBox.SelectedIndex + 1);
        // The count of channels in use is the zero-based number of the first new channel. With 2
        // used it stores 2, while the page shows that channel as 3.
        podSystemaYchetaTY.FirstUsedNumberChenal[0] = AppShell.LoadTable.CountUsedNumberChenal;
        // The ambient temperature choice is stored as its picker index.
        podSystemaYchetaTY.UseTemperatOkrSredu = (byte)AlgoritmUseTemperatOkrSredu.SelectedIndex;
        // Each byte is a position in the list built by AlgoritmCountChenalsBox_PropertyChanged, so
        // the same value can name a different formula for a different channel count.
        podSystemaYchetaTY.MassaFormula[0] = FormulaIndex(GridMassa1, AlgoritmAddsCheckBox1, AlgoritmMassaComboBox1);
        podSystemaYchetaTY.MassaFormula[1] = FormulaIndex(GridMassa2, AlgoritmAddsCheckBox2, AlgoritmMassaComboBox2);
        podSystemaYchetaTY.MassaFormula[2] = FormulaIndex(GridMassa3, AlgoritmAddsCheckBox3, AlgoritmMassaComboBox3);
        podSystemaYchetaTY.MassaFormula[3] = FormulaIndex(GridMassa4, AlgoritmAddsCheckBox4, AlgoritmMassaComboBox4);
        podSystemaYchetaTY.QFormula[0] = FormulaIndex(GridQ1, AlgoritmQCheckBox1, AlgoritmQComboBox1);
        podSystemaYchetaTY.QFormula[1] = FormulaIndex(GridQ2, AlgoritmQCheckBox2, AlgoritmQComboBox2);
        podSystemaYchetaTY.QFormula[2] = FormulaIndex(GridQ3, AlgoritmQCheckBox3, AlgoritmQComboBox3);
        podSystemaYchetaTY.QFormula[3] = FormulaIndex(GridQ4, AlgoritmQCheckBox4, AlgoritmQComboBox4);
        return podSystemaYchetaTY;
    }

    /// <summary>
    /// Returns the picker's selected index only when the row's grid is visible, its box is checked
    /// and a formula is selected; otherwise it returns 255. Example: in three-channel mode, row 3
    /// with its third formula chosen gives 2, while a hidden row that is still checked gives 255.
    /// </summary>
    private static byte FormulaIndex(Grid row, CheckBox checkBox, Picker formula)
    {
        return row.IsVisible && checkBox.IsChecked && formula.SelectedIndex >= 0 ? (byte)formula.SelectedIndex : (byte)255;
    }


}
