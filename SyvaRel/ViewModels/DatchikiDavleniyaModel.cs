/*
 * Holds the editable state of a form with one mode selector and five numeric text fields, each
 * paired with an enabled flag and a display color. Each text setter remembers the first value it
 * receives as the original. After that it colors the field white when the text equals the original
 * and yellow when it differs. Text that is not a number or falls outside the field's range turns
 * the field red and is not stored. The mode index in Switch_davlenie decides which fields are
 * enabled, and Switch_davlenie_Items must be set first, because that setter checks the index
 * against the list's size.
 */
using Microsoft.Maui.Devices.Sensors;
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Windows.Input;

namespace SyvaRel.ViewModels
{
    /// <summary>
    /// Preserve with AllMembers keeps every member of this class from being removed when the app is
    /// trimmed.
    /// </summary>
    [Microsoft.Maui.Controls.Internals.Preserve(AllMembers = true)]
    public class DatchikiDavleniyaModel : BaseViewModel
    {

        private string peremenText;
        private ICommand saveButton;

        private List<string> switch_davlenie_Items;
        private int switch_davlenie;
        /// <summary>
        /// The *_original fields are objects so that null can mean no value has arrived yet; the
        /// first assignment to the matching property fills it, and later values are compared with
        /// it.
        /// </summary>
        private object switch_davlenie_original;
        private Microsoft.Maui.Graphics.Color switch_davlenie_color;

        /// <summary>
        /// The P_max field starts disabled and the other four start enabled, until a mode index is
        /// set.
        /// </summary>
        private bool davlenie_P_max_IsEnabled = false;
        private string davlenie_P_max;
        private object davlenie_P_max_original;
        private Microsoft.Maui.Graphics.Color davlenie_P_max_color;

        private bool davlenie_Io_IsEnabled = true;
        private object davlenie_Io_original;
        private string davlenie_Io;
        private Microsoft.Maui.Graphics.Color davlenie_Io_color;

        private bool davlenie_Imax_IsEnabled = true;
        private object davlenie_Imax_original;
        private string davlenie_Imax;
        private Microsoft.Maui.Graphics.Color davlenie_Imax_color;

        private bool davlenie_value_IsEnabled = true;
        private object davlenie_value_original;
        private string davlenie_value;
        private Microsoft.Maui.Graphics.Color davlenie_value_color;

        private bool davlenie_value_ON_NS_IsEnabled = true;
        private object davlenie_value_ON_NS_original;
        private string davlenie_value_ON_NS;
        private Microsoft.Maui.Graphics.Color davlenie_value_ON_NS_color;

        public DatchikiDavleniyaModel() {}

        public string PeremenText 
        {
            get => peremenText;
            set => SetProperty(ref peremenText, value);
        }

        public ICommand SaveButton 
        {
            get => saveButton;
            set => SetProperty(ref saveButton, value);
        }

        public List<string> Switch_davlenie_Items
        {
            get => switch_davlenie_Items;
            set => SetProperty(ref switch_davlenie_Items, value);
        }

        /// <summary>
        /// An index at or beyond the item count is replaced by 0, and the original is forced to -1,
        /// which no index matches; with three items, setting 5 stores 0 and shows yellow, and every
        /// later index also shows yellow.
        /// </summary>
        public int Switch_davlenie
        {
            get => switch_davlenie;
            set { 
                if (value >= Switch_davlenie_Items.Count)
                {
                    value = 0;
                    switch_davlenie_original = -1;
                }
                // The first index received becomes the original; later indexes are compared with
                // it to pick yellow or white.
                if (switch_davlenie_original == null)
                {
                    switch_davlenie_original = value;
                }
                if (value != (int)switch_davlenie_original)
                {
                    Switch_davlenie_color = Microsoft.Maui.Graphics.Colors.Yellow;
                }
                else
                {
                    Switch_davlenie_color = Microsoft.Maui.Graphics.Colors.White;
                }
                SetProperty(ref switch_davlenie, value);
                // Mode 0 enables every field except Davlenie_value, mode 1 enables only
                // Davlenie_value, and mode 2 disables all five; any other index hits no case and
                // leaves the flags as they were.
                switch (switch_davlenie)
                {
                    case 0:
                        Davlenie_P_max_IsEnabled = true;
                        Davlenie_Io_IsEnabled= true;
                        Davlenie_Imax_IsEnabled = true;
                        Davlenie_value_IsEnabled= false;
                        Davlenie_value_ON_NS_IsEnabled= true;
                        break;
                    case 1:
                        Davlenie_P_max_IsEnabled = false;
                        Davlenie_Io_IsEnabled = false;
                        Davlenie_Imax_IsEnabled = false;
                        Davlenie_value_IsEnabled = true;
                        Davlenie_value_ON_NS_IsEnabled = false;
                        break;
                    case 2:
                        Davlenie_P_max_IsEnabled = false;
                        Davlenie_Io_IsEnabled = false;
                        Davlenie_Imax_IsEnabled = false;
                        Davlenie_value_IsEnabled = false;
                        Davlenie_value_ON_NS_IsEnabled = false;
                        break;
                }
            }
        }

        public Microsoft.Maui.Graphics.Color Switch_davlenie_color 
        {
            get => switch_davlenie_color;
            set => SetProperty(ref switch_davlenie_color, value);
        }

        public bool Davlenie_P_max_IsEnabled
        {
            get => davlenie_P_max_IsEnabled;
            set => SetProperty(ref davlenie_P_max_IsEnabled, value);
        }

        /// <summary>
        /// Text is accepted only when it reads as a number in range. Rejected text turns the field
        /// red and keeps the text stored before it. With original "1.0", "1,2" is stored and shows
        /// yellow, "2" is rejected and shows red, and "1.0" is stored again and shows white.
        /// </summary>
        public string Davlenie_P_max 
        {
            get => davlenie_P_max;
            set
            {
                // The first value is stored here at once, before any check, so an unreadable or
                // out-of-range first value is still kept, with its color ending up red.
                if (davlenie_P_max_original == null)
                {
                    davlenie_P_max_original = value;
                    SetProperty(ref davlenie_P_max, value);
                }
                if (value != (string)davlenie_P_max_original)
                {
                    Davlenie_P_max_color = Microsoft.Maui.Graphics.Colors.Yellow;
                }
                else
                {
                    Davlenie_P_max_color = Microsoft.Maui.Graphics.Colors.White;
                }
                // Commas are turned into dots and the text read in the invariant culture, so
                // both "1.2" and "1,2" read as 1.2. The red color overrides the yellow or white
                // set above.
                if (!double.TryParse(value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double result))
                {
                    Davlenie_P_max_color = Microsoft.Maui.Graphics.Colors.Red;
                    return;
                }
                else
                {
                    // Both bounds are inclusive: 0 and 1.6 pass, -0.1 and 1.61 do not.
                    if (result < 0 || result > 1.6)
                    {
                        Davlenie_P_max_color = Microsoft.Maui.Graphics.Colors.Red;
                        return;
                    }
                }
                // Reached only for valid text, so every stored value after the first has passed
                // the check.
                SetProperty(ref davlenie_P_max, value);
            }
        }

        public Microsoft.Maui.Graphics.Color Davlenie_P_max_color
        {
            get => davlenie_P_max_color;
            set => SetProperty(ref davlenie_P_max_color, value);
        }

        public bool Davlenie_Io_IsEnabled
        {
            get => davlenie_Io_IsEnabled;
            set => SetProperty(ref davlenie_Io_IsEnabled, value);
        }

        /// <summary>
        /// Follows the same rules as Davlenie_P_max with an inclusive range of 0 to 20; "20" is
        /// accepted and "20,5" is rejected.
        /// </summary>
        public string Davlenie_Io 
        {
            get => davlenie_Io;
            set
            {
                if (davlenie_Io_original == null)
                {
                    davlenie_Io_original = value;
                    SetProperty(ref davlenie_Io, value);
                }
                if (value != (string)davlenie_Io_original)
                {
                    Davlenie_Io_color = Microsoft.Maui.Graphics.Colors.Yellow;
                }
                else
                {
                    Davlenie_Io_color = Microsoft.Maui.Graphics.Colors.White;
                }
                // As in the other fields, commas become dots before parsing in the invariant
                // culture, so "4,5" reads as 4.5.
                if (!double.TryParse(value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double result))
                {
                    Davlenie_Io_color = Microsoft.Maui.Graphics.Colors.Red;
                    return;
                }
                else
                {
                    if (result < 0 || result > 20)
                    {
                        Davlenie_Io_color = Microsoft.Maui.Graphics.Colors.Red;
                        return;
                    }
                }
                SetProperty(ref davlenie_Io, value);
            }
        }

        public Microsoft.Maui.Graphics.Color Davlenie_Io_color
        {
            get => davlenie_Io_color;
            set => SetProperty(ref davlenie_Io_color, value);
        }

        public bool Davlenie_Imax_IsEnabled
        {
            get => davlenie_Imax_IsEnabled;
            set => SetProperty(ref davlenie_Imax_IsEnabled, value);
        }

        /// <summary>
        /// Same checks as Davlenie_Io, also limited to 0 through 20 inclusive.
        /// </summary>
        public string Davlenie_Imax 
        {
            get => davlenie_Imax;
            set
            {
                if (davlenie_Imax_original == null)
                {
                    davlenie_Imax_original = value;
                    SetProperty(ref davlenie_Imax, value);
                }
                if (value != (string)davlenie_Imax_original)
                {
                    Davlenie_Imax_color = Microsoft.Maui.Graphics.Colors.Yellow;
                }
                else
                {
                    Davlenie_Imax_color = Microsoft.Maui.Graphics.Colors.White;
                }
                if (!double.TryParse(value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double result))
                {
                    Davlenie_Imax_color = Microsoft.Maui.Graphics.Colors.Red;
                    return;
                }
                else
                {
                    if (result < 0 || result > 20)
                    {
                        Davlenie_Imax_color = Microsoft.Maui.Graphics.Colors.Red;
                        return;
                    }
                }
                SetProperty(ref davlenie_Imax, value);
            }
        }

        public Microsoft.Maui.Graphics.Color Davlenie_Imax_color
        {
            get => davlenie_Imax_color;
            set => SetProperty(ref davlenie_Imax_color, value);
        }

        public bool Davlenie_value_IsEnabled
        {
            get => davlenie_value_IsEnabled;
            set => SetProperty(ref davlenie_value_IsEnabled, value);
        }

        /// <summary>
        /// Same checks as Davlenie_P_max with a 0 to 1.6 range; this is the only field that mode 1
        /// enables and the only one mode 0 disables.
        /// </summary>
        public string Davlenie_value 
        {
            get => davlenie_value;
            set
            {
                if (davlenie_value_original == null)
                {
                    davlenie_value_original = value;
                    SetProperty(ref davlenie_value, value);
                }
                if (value != (string)davlenie_value_original)
                {
                    Davlenie_value_color = Microsoft.Maui.Graphics.Colors.Yellow;
                }
                else
                {
                    Davlenie_value_color = Microsoft.Maui.Graphics.Colors.White;
                }
                if (!double.TryParse(value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double result))
                {
                    Davlenie_value_color = Microsoft.Maui.Graphics.Colors.Red;
                    return;
                }
                else
                {
                    if (result < 0 || result > 1.6)
                    {
                        Davlenie_value_color = Microsoft.Maui.Graphics.Colors.Red;
                        return;
                    }
                }
                SetProperty(ref davlenie_value, value);
            }
        }

        public Microsoft.Maui.Graphics.Color Davlenie_value_color
        {
            get => davlenie_value_color;
            set => SetProperty(ref davlenie_value_color, value);
        }

        public bool Davlenie_value_ON_NS_IsEnabled
        {
            get => davlenie_value_ON_NS_IsEnabled;
            set => SetProperty(ref davlenie_value_ON_NS_IsEnabled, value);
        }

        /// <summary>
        /// Same checks as Davlenie_P_max with a 0 to 1.6 range; it is enabled in mode 0 and
        /// disabled in modes 1 and 2.
        /// </summary>
        public string Davlenie_value_ON_NS 
        {
            get => davlenie_value_ON_NS;
            set
            {
                if (davlenie_value_ON_NS_original == null)
                {
                    davlenie_value_ON_NS_original = value;
                    SetProperty(ref davlenie_value_ON_NS, value);
                }
                if (value != (string)davlenie_value_ON_NS_original)
                {
                    Davlenie_value_ON_NS_color = Microsoft.Maui.Graphics.Colors.Yellow;
                }
                else
                {
                    Davlenie_value_ON_NS_color = Microsoft.Maui.Graphics.Colors.White;
                }
                if (!double.TryParse(value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double result))
                {
                    Davlenie_value_ON_NS_color = Microsoft.Maui.Graphics.Colors.Red;
                    return;
                }
                else
                {
                    if (result < 0 || result > 1.6)
                    {
                        Davlenie_value_ON_NS_color = Microsoft.Maui.Graphics.Colors.Red;
                        return;
                    }
                }
                SetProperty(ref davlenie_value_ON_NS, value);
            }
        }

        public Microsoft.Maui.Graphics.Color Davlenie_value_ON_NS_color
        {
            get => davlenie_value_ON_NS_color;
            set => SetProperty(ref davlenie_value_ON_NS_color, value);
        }
    }
}
