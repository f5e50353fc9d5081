/*
 * A view model for a form with one drop-down choice and four numeric text fields, each of which
 * shows its state through a color property. Every editable property stores the first value it
 * receives as its baseline. It turns white when the input equals that baseline and yellow when it
 * differs. The text fields turn red when the input does not parse or is out of range. The
 * drop-down index switches all four numeric fields on (index 0) or off (index 1).
 * Switch_volume_Items must be assigned before Switch_volume, because the setter reads its Count.
 */
using SyvaRel.Services;
using Microsoft.Maui.Graphics;
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using static System.Net.Mime.MediaTypeNames;

namespace SyvaRel.ViewModels
{
    public class DatchikiRasxodaModel : BaseViewModel
    {
        public DatchikiRasxodaModel()
        {
        }

        //___PeremenText______________________________________________________________
        private string peremenText;
        public string PeremenText
        {
            get => peremenText;
            set => SetProperty(ref peremenText, value);
        }

        //___SaveButton______________________________________________________________
        private ICommand saveButton;
        public ICommand SaveButton
        {
            get => saveButton;
            set => SetProperty(ref saveButton, value);
        }

        //___Switch_volume_Items______________________________________________________________
        private List<string> switch_volume_Items;//объемный расход
        public List<string> Switch_volume_Items
        {
            get => switch_volume_Items;
            set => SetProperty(ref switch_volume_Items, value);
        }


        //___Switch_volume______________________________________________________________
        private int switch_volume;
        /// <summary>
        /// Null means no index has been seen yet. Once set, it holds a boxed int, which the setter
        /// unboxes with (int) for the comparison.
        /// </summary>
        private object switch_volume_original = null;
        private Microsoft.Maui.Graphics.Color switch_volume_color;
        public int Switch_volume
        {
            get => switch_volume;
            set
            {
                // An index past the end of the list is reset to 0, and the baseline is forced to
                // -1 even if one was already stored. With 2 items, setting 5 stores 0 and colors
                // it yellow, since 0 != -1. Every later index also compares as changed.
                if (value >= Switch_volume_Items.Count)
                {
                    value = 0;
                    switch_volume_original = -1;
                }

                // Only the first value seen becomes the baseline; later assignments compare
                // against it without replacing it.
                if (switch_volume_original == null) switch_volume_original = value;

                if (value != (int)switch_volume_original)
                {
                    Switch_volume_color = Colors.Yellow;
                }
                else
                {
                    Switch_volume_color = Colors.White;
                }

                // The color is set before the index changes, so bindings see the new color by the
                // time the index notification fires.
                SetProperty(ref switch_volume, value);


                // This branches on the stored index, which is already clamped. Any index other
                // than 0 or 1 leaves the four enabled flags as they were.
                switch (switch_volume)
                {
                    case 0:
                        Rasxod_Bimpulsa_IsEnabled = true;
                        Rasxod_MinValue_IsEnabled = true;
                        Rasxod_PerValue_IsEnabled = true;
                        Rasxod_MaxValue_IsEnabled = true;
                        break;
                    case 1:
                        Rasxod_Bimpulsa_IsEnabled = false;
                        Rasxod_MinValue_IsEnabled = false;
                        Rasxod_PerValue_IsEnabled = false;
                        Rasxod_MaxValue_IsEnabled = false;
                        break;

                }


            }
        }

        //___Switch_volume_color______________________________________________________________
        public Microsoft.Maui.Graphics.Color Switch_volume_color
        {
            get => switch_volume_color;
            set => SetProperty(ref switch_volume_color, value);
        }



        //___Rasxod_Bimpulsa_IsEnabled______________________________________________________________
        private bool rasxod_Bimpulsa_IsEnabled;
        /// <summary>
        /// The backing field starts false, unlike the other three flags, which start true. This
        /// field stays disabled until Switch_volume is set to 0.
        /// </summary>
        public bool Rasxod_Bimpulsa_IsEnabled
        {
            get => rasxod_Bimpulsa_IsEnabled;
            set => SetProperty(ref rasxod_Bimpulsa_IsEnabled, value);
        }

        //___Rasxod_Bimpulsa______________________________________________________________
        private string rasxod_Bimpulsa;
        private object rasxod_Bimpulsa_original;
        private Microsoft.Maui.Graphics.Color rasxod_Bimpulsa_color;
        public string Rasxod_Bimpulsa
        {
            get => rasxod_Bimpulsa;
            // The first assignment is stored unchecked, so even text that cannot be parsed becomes
            // both the baseline and the shown value. Later inputs are compared as strings, so
            // "1,5" against a baseline of "1.5" shows yellow. Invalid input is colored red and not
            // stored, so the property keeps the last accepted text. With baseline "10", input
            // "abc" is colored yellow, then red, and the value stays "10".
            set
            {
                if (rasxod_Bimpulsa_original == null)
                {
                    rasxod_Bimpulsa_original = value;
                    SetProperty(ref rasxod_Bimpulsa, value);
                }

                // Because the first assignment already stored the value, it falls through here as
                // equal to the baseline and is set white before parsing.
                if (value != (string)rasxod_Bimpulsa_original)
                {
                    Rasxod_Bimpulsa_color = Colors.Yellow;
                }
                else
                {
                    Rasxod_Bimpulsa_color = Colors.White;
                }


                double value_dd;
                // Commas are turned into dots before parsing, which is then done in the invariant
                // culture, so "1.5" and "1,5" both read as 1.5.
                if (!Double.TryParse(value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value_dd))
                {
                    Rasxod_Bimpulsa_color = Colors.Red;
                    return;
                }
                // The accepted range is 0 to 1000000 inclusive. This is wider than the 0 to 10000
                // used by the other three numeric fields.
                if ((value_dd < 0) || (value_dd > 1000000))
                {
                    Rasxod_Bimpulsa_color = Colors.Red;
                    return;
                }

                SetProperty(ref rasxod_Bimpulsa, value);
            }
        }

        //___Rasxod_Bimpulsa_color______________________________________________________________
        public Microsoft.Maui.Graphics.Color Rasxod_Bimpulsa_color
        {
            get => rasxod_Bimpulsa_color;
            set => SetProperty(ref rasxod_Bimpulsa_color, value);
        }



        //___Rasxod_MinValue_IsEnabled______________________________________________________________
        private bool rasxod_MinValue_IsEnabled = true;
        public bool Rasxod_MinValue_IsEnabled
        {
            get => rasxod_MinValue_IsEnabled;
            set => SetProperty(ref rasxod_MinValue_IsEnabled, value);
        }

        //___Rasxod_MinValue______________________________________________________________
        private string rasxod_MinValue;
        private object rasxod_MinValue_original;
        private Microsoft.Maui.Graphics.Color rasxod_MinValue_color;
        /// <summary>
        /// This follows the same baseline, color and parse steps as Rasxod_Bimpulsa, with the upper
        /// limit at 10000.
        /// </summary>
        public string Rasxod_MinValue
        {
            get => rasxod_MinValue;
            set
            {
                if (rasxod_MinValue_original == null)
                {
                    rasxod_MinValue_original = value;
                    SetProperty(ref rasxod_MinValue, value);
                }

                if (value != (string)rasxod_MinValue_original)
                {
                    Rasxod_MinValue_color = Colors.Yellow;
                }
                else
                {
                    Rasxod_MinValue_color = Colors.White;
                }


                double value_dd;
                if (!Double.TryParse(value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value_dd))
                {
                    Rasxod_MinValue_color = Colors.Red;
                    return;
                }
                // The bounds are inclusive: "10000" is accepted, while "10000.5" and "-1" are
                // colored red and not stored.
                if ((value_dd < 0) || (value_dd > 10000))
                {
                    Rasxod_MinValue_color = Colors.Red;
                    return;
                }

                SetProperty(ref rasxod_MinValue, value);
            }
        }

        //___Rasxod_MinValue_color______________________________________________________________
        public Microsoft.Maui.Graphics.Color Rasxod_MinValue_color
        {
            get => rasxod_MinValue_color;
            set => SetProperty(ref rasxod_MinValue_color, value);
        }



        //___Rasxod_PerValue_IsEnabled______________________________________________________________
        private bool rasxod_PerValue_IsEnabled = true;
        public bool Rasxod_PerValue_IsEnabled
        {
            get => rasxod_PerValue_IsEnabled;
            set => SetProperty(ref rasxod_PerValue_IsEnabled, value);
        }

        //___Rasxod_PerValue______________________________________________________________
        private string rasxod_PerValue;
        private object rasxod_PerValue_original;
        private Microsoft.Maui.Graphics.Color rasxod_PerValue_color;
        /// <summary>
        /// This uses the same flow and 0 to 10000 range as Rasxod_MinValue. Each numeric field is
        /// checked only against its own range, not against the others.
        /// </summary>
        public string Rasxod_PerValue
        {
            get => rasxod_PerValue;
            set
            {
                if (rasxod_PerValue_original == null)
                {
                    rasxod_PerValue_original = value;
                    SetProperty(ref rasxod_PerValue, value);
                }

                if (value != (string)rasxod_PerValue_original)
                {
                    Rasxod_PerValue_color = Colors.Yellow;
                }
                else
                {
                    Rasxod_PerValue_color = Colors.White;
                }


                double value_dd;
                if (!Double.TryParse(value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value_dd))
                {
                    Rasxod_PerValue_color = Colors.Red;
                    return;
                }
                if ((value_dd < 0) || (value_dd > 10000))
                {
                    Rasxod_PerValue_color = Colors.Red;
                    return;
                }

                SetProperty(ref rasxod_PerValue, value);
            }
        }

        //___Rasxod_PerValue_color______________________________________________________________
        public Microsoft.Maui.Graphics.Color Rasxod_PerValue_color
        {
            get => rasxod_PerValue_color;
            set => SetProperty(ref rasxod_PerValue_color, value);
        }



        //___Rasxod_MaxValue_IsEnabled______________________________________________________________
        private bool rasxod_MaxValue_IsEnabled = true;
        public bool Rasxod_MaxValue_IsEnabled
        {
            get => rasxod_MaxValue_IsEnabled;
            set => SetProperty(ref rasxod_MaxValue_IsEnabled, value);
        }

        //___Rasxod_MaxValue______________________________________________________________
        private string rasxod_MaxValue;
        private object rasxod_MaxValue_original;
        private Microsoft.Maui.Graphics.Color rasxod_MaxValue_color;
        /// <summary>
        /// This uses the same flow and 0 to 10000 range as Rasxod_MinValue and Rasxod_PerValue.
        /// </summary>
        public string Rasxod_MaxValue
        {
            get => rasxod_MaxValue;
            set
            {
                if (rasxod_MaxValue_original == null)
                {
                    rasxod_MaxValue_original = value;
                    SetProperty(ref rasxod_MaxValue, value);
                }

                if (value != (string)rasxod_MaxValue_original)
                {
                    Rasxod_MaxValue_color = Colors.Yellow;
                }
                else
                {
                    Rasxod_MaxValue_color = Colors.White;
                }


                double value_dd;
                if (!Double.TryParse(value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value_dd))
                {
                    Rasxod_MaxValue_color = Colors.Red;
                    return;
                }
                if ((value_dd < 0) || (value_dd > 10000))
                {
                    Rasxod_MaxValue_color = Colors.Red;
                    return;
                }

                SetProperty(ref rasxod_MaxValue, value);
            }
        }

        //___Rasxod_MaxValue_color______________________________________________________________
        public Microsoft.Maui.Graphics.Color Rasxod_MaxValue_color
        {
            get => rasxod_MaxValue_color;
            set => SetProperty(ref rasxod_MaxValue_color, value);
        }

    }
}
