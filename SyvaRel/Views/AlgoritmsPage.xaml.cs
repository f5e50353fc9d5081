using SyvaRel.ViewModels;
using static SyvaRel.ViewModels.PokazaniyaListViewModel;

namespace SyvaRel.Views
{
    public partial class AlgoritmsPage : ContentPage
    {
        Converts CONVERTS = new Converts();

        /// <summary>
        /// The formula texts AddNewPodsystemPage offers, by channel count (1 to 3), then row (the
        /// index of MassaFormula / QFormula), then the stored index. {0}, {1}, {2} are the
        /// subsystem's channel numbers (1-based), {3} the letter of its combined Q, {4} the number
        /// of its dGm.
        /// </summary>
        static readonly string[][][] MassaFormulas =
        {
            new[] { new[] { "M{0} = p{0}V{0}" } },
            new[] { new[] { "M{0} = p{0}V{0}", "M{0} = M{1}" }, new[] { "M{1} = p{1}V{1}", "M{1} = M{0}" }, new[] { "dGm{4} = M{0} - M{1}" } },
            new[] { new[] { "M{0} = p{0}V{0}", "M{0} = M{1}", "M{0} = M{1} + M{2}" }, new[] { "M{1} = p{1}V{1}", "M{1} = M{0}" },
                    new[] { "M{2} = p{2}V{2}" }, new[] { "dGm{4} = M{0} - M{1}", "dGm{4} = M{2}" } },
        };
        static readonly string[][][] QFormulas =
        {
            new[] { new[] { "Q{0} = M{0} * h{0}", "Q{0} = M{0} * (h{0} - hx)" } },
            new[] { new[] { "Q{0} = M{0} * h{0}", "Q{0} = M{0} * (h{0} - hx)", "Q{0} = M{0} * (h{0} - h{1})", "Q{0} = (M{0} - M{1}) * (h{0} - hx)" },
                    new[] { "Q{1} = M{1} * h{1}", "Q{1} = M{1} * (h{1} - hx)", "Q{1} = M{1} * (h{0} - h{1})", "Q{1} = (M{0} - M{1}) * (h{1} - hx)" },
                    new[] { "Q{3} = Q{0} + Q{1}", "Q{3} = Q{0} - Q{1}", "Q{3} = Q{1} - Q{0}" } },
            new[] { new[] { "Q{0} = M{0} * h{0}", "Q{0} = M{0} * (h{0} - hx)", "Q{0} = M{0} * (h{0} - h{1})", "Q{0} = (M{0} - M{1}) * (h{0} - hx)", "Q{0} = M{2} * (h{0} - hx)" },
                    new[] { "Q{1} = M{1} * h{1}", "Q{1} = M{1} * (h{1} - hx)", "Q{1} = M{1} * (h{1} - h{2})", "Q{1} = M{1} * (h{0} - h{1})", "Q{1} = (M{0} - M{1}) * (h{1} - hx)", "Q{1} = M{2} * (h{1} - hx)" },
                    new[] { "Q{2} = M{2} * h{2}", "Q{2} = M{2} * (h{0} - hx)", "Q{2} = M{2} * (h{1} - hx)", "Q{2} = M{2} * (h{2} - hx)" },
                    new[] { "Q{3} = Q{0} + Q{1}", "Q{3} = Q{1} + Q{2}", "Q{3} = Q{0} + Q{1} + Q{2}", "Q{3} = Q{0} + Q{1} - Q{2}", "Q{3} = Q{0} - Q{1} - Q{2}" } },
        };

        public AlgoritmsPage()
        {
            InitializeComponent();

            AppShell.algoritmsPage = this;
            AlgoritmsLoadAllPodsystemsTY();
        }

        /// <summary>
        /// Lists the subsystems the device holds, one group each with its channels, the use of the
        /// ambient temperature and its formulas. Called when the page is created and by DataManager
        /// after the tables are reloaded.
        /// </summary>
        public void AlgoritmsLoadAllPodsystemsTY()
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                AlgoritmsListView.ItemsSource = GetPodsystemsGroups();
                MakeEnableAddSystemButton(AppShell.LoadTable.CountUsedNumberChenal < 8);
            });
        }

        private unsafe List<Grouping<string, PokazaniyaListViewModel>> GetPodsystemsGroups()
        {
            var groups = new List<Grouping<string, PokazaniyaListViewModel>>();
            // The combined Q letters and the dGm numbers are given in the order the subsystems
            // take them, as AddNewPodsystemPage offers them from CountUsedQperemen and
            // CountUsedDeltaMassaPeremen.
            int qLetter = 0, dGm = 1;
            for (int i = 0; i < AppShell.LoadTable.CountPodSystemsYchetaTY; i++)
            {
                Structures.PodSystemaYchetaTY podSystema = AppShell.PodSystemaYchetaTY[i];
                int count = podSystema.CountChenals[0];
                int nomer1 = podSystema.FirstUsedNumberChenal[0] + 1;
                object[] args = { nomer1, nomer1 + 1, nomer1 + 2, qLetter < 6 ? "abcdef"[qLetter] : '?', dGm };

                var rows = new List<PokazaniyaListViewModel>();
                string chenals = count.ToString();
                for (int n = nomer1; n < nomer1 + count; n++)
                {
                    chenals += " [t" + n + ", P" + n + ", V" + n + "]";
                }
                rows.Add(new PokazaniyaListViewModel { Name = "Каналы", Value = chenals });
                rows.Add(new PokazaniyaListViewModel { Name = "Температура окр. среды", Value = podSystema.UseTemperatOkrSredu == 1 ? "Используется" : "Не используется" });
                for (int row = 0; row < 4; row++)
                {
                    string formula = FormulaText(MassaFormulas, count, row, podSystema.MassaFormula[row], args);
                    if (formula != null) rows.Add(new PokazaniyaListViewModel { Name = "Масса", Value = formula });
                }
                for (int row = 0; row < 4; row++)
                {
                    string formula = FormulaText(QFormulas, count, row, podSystema.QFormula[row], args);
                    if (formula != null) rows.Add(new PokazaniyaListViewModel { Name = "Энергия", Value = formula });
                }
                // The combined Q and the dGm are in the row after the channels' own rows.
                if (count >= 2 && count <= 3 && podSystema.QFormula[count] != 255) qLetter++;
                if (count >= 2 && count <= 3 && podSystema.MassaFormula[count] != 255) dGm++;

                string name = CONVERTS.GetUniStringFromFixedBytes(podSystema.Name, 18);
                groups.Add(new Grouping<string, PokazaniyaListViewModel>((i + 1) + ". " + name, rows));
            }
            return groups;
        }

        /// <summary>
        /// The text of formula index in the given row, or null where the row is not used (255) or
        /// the index is not one the page offers.
        /// </summary>
        private static string FormulaText(string[][][] formulas, int count, int row, byte index, object[] args)
        {
            if (count < 1 || count > 3 || row >= formulas[count - 1].Length || index >= formulas[count - 1][row].Length)
            {
                return null;
            }
            return string.Format(formulas[count - 1][row][index], args);
        }

        /// <summary>
        /// The add button is usable only while a channel is free.
        /// </summary>
        public void MakeEnableAddSystemButton(bool IsEnabled)
        {
            AlgoritmsAddSystemButton.IsEnabled = IsEnabled;
        }

        private async void AlgoritmsAddSystemButton_Clicked(object sender, EventArgs e)
        {
            // The toolbar item shares this handler, so it follows the button's state.
            if (!AlgoritmsAddSystemButton.IsEnabled) return;
            await Navigation.PushAsync(new AddNewPodsystemPage());
        }

        /// <summary>
        /// The device removes the last subsystem; its reply (16) reloads the tables.
        /// </summary>
        private void AlgoritmsDeleteButton_Clicked(object sender, EventArgs e)
        {
            AppShell.dataManager.AlgoritmsDelete();
        }
    }
}
