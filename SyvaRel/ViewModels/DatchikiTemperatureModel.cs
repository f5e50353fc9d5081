/*
 * Each value is set in a fixed order. Item lists come before their selector indexes, and
 * PeremenText comes before the min and max strings. Assigning Switch_temperatura then enables or
 * disables the five editable fields for the chosen mode. Each string setter colours its field
 * against the first value it received, then parses and range-checks the text. Only text that
 * passes both checks reaches its backing field, which keeps the last accepted value. The three
 * selector setters do not parse: they fall back to index 0 when the index is past the end of their
 * list.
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
    /// <summary>
    /// View model for the temperature-sensor settings screen. It follows the same white, yellow and
    /// red scheme as the flow screen. The temperature limits depend on PeremenText.
    /// </summary>
    public class DatchikiTemperatureModel : BaseViewModel
    {
        /// <summary>
        /// The constructor leaves every list, the command and PeremenText null. Setting any of the
        /// three index properties before its item list is assigned dereferences a null list when
        /// its Count is read.
        /// </summary>
        public DatchikiTemperatureModel()
        {
        }

        //___PeremenText______________________________________________________________
        private string peremenText;
        /// <summary>
        /// PeremenText is read only while Temperatura_MinValue and Temperatura_MaxValue are being
        /// set. Changing it later does not recheck values that are already stored, and it does not
        /// recolour them.
        /// </summary>
        public string PeremenText
        {
            get => peremenText;
            set => SetProperty(ref peremenText, value);
        }

        //___SaveButton______________________________________________________________
        private ICommand saveButton;
        /// <summary>
        /// The class never assigns this command itself, so it stays null until the owner of the
        /// view model sets it.
        /// </summary>
        public ICommand SaveButton
        {
            get => saveButton;
            set => SetProperty(ref saveButton, value);
        }


        //___Switch_temperatura_Items______________________________________________________________
        private List<string> switch_temperatura_Items;//температура
        /// <summary>
        /// Replacing this list does not recheck the current Switch_temperatura. An index that was
        /// valid for the old list stays stored even if the new list is shorter.
        /// </summary>
        public List<string> Switch_temperatura_Items
        {
            get => switch_temperatura_Items;
            set => SetProperty(ref switch_temperatura_Items, value);
        }


        //___Switch_temperatura______________________________________________________________
        private int switch_temperatura;
        /// <summary>
        /// Only int values are ever boxed into this field, so the (int) unboxing cast in the setter
        /// is always given either an int or a non-null value.
        /// </summary>
        private object switch_temperatura_original = null;
        private Microsoft.Maui.Graphics.Color switch_temperatura_color;
        /// <summary>
        /// Switch_temperatura_Items must be assigned before the first set, because the setter reads
        /// its Count.
        /// </summary>
        public int Switch_temperatura
        {
            get => switch_temperatura;
            set
            {
                // An out-of-range index becomes 0, and the baseline becomes -1, so the field is
                // shown as changed.
                if (value >= Switch_temperatura_Items.Count)
                {
                    value = 0;
                    // This overwrites any baseline recorded earlier, not just an empty one. For
                    // example, with three items, setting 5 stores 0 against a baseline of -1. A
                    // later set of 0 still shows yellow, because 0 never equals -1.
                    switch_temperatura_original = -1;
                }

                // The baseline is taken after the fallback, so it records the corrected index
                // rather than the one the caller passed.
                if (switch_temperatura_original == null) switch_temperatura_original = value;

                if (value != (int)switch_temperatura_original)
                {
                    Switch_temperatura_color = Colors.Yellow;
                }
                else
                {
                    Switch_temperatura_color = Colors.White;
                }

                // The switch below reads the stored field, so the enabled states always match the
                // index that was actually kept, including the fallback 0.
                SetProperty(ref switch_temperatura, value);


                // Mode 0 enables the sensor type, Ro and min/max fields. Mode 1 enables only the
                // fixed value. Mode 2 disables all five fields. Other indexes leave them
                // unchanged.
                switch (switch_temperatura)
                {
                    case 0:
                        Type_datchikov_temperatur_IsEnabled = true;
                        Ro_datchikov_temperatur_IsEnabled = true;
                        // Mode 0 and mode 1 are mirror images. Mode 0 turns the fixed value off
                        // while it turns the sensor, Ro and limit fields on, and mode 1 does the
                        // reverse.
                        Temperatura_value_IsEnabled = false;
                        Temperatura_MinValue_IsEnabled = true;
                        Temperatura_MaxValue_IsEnabled = true;
                        break;
                    case 1:
                        Type_datchikov_temperatur_IsEnabled = false;
                        Ro_datchikov_temperatur_IsEnabled = false;
                        Temperatura_value_IsEnabled = true;
                        Temperatura_MinValue_IsEnabled = false;
                        Temperatura_MaxValue_IsEnabled = false;
                        break;
                    case 2:
                        Type_datchikov_temperatur_IsEnabled = false;
                        Ro_datchikov_temperatur_IsEnabled = false;
                        Temperatura_value_IsEnabled = false;
                        Temperatura_MinValue_IsEnabled = false;
                        Temperatura_MaxValue_IsEnabled = false;
                        break;
                }
            }
        }

        //___Switch_temperatura_color______________________________________________________________
        public Microsoft.Maui.Graphics.Color Switch_temperatura_color
        {
            get => switch_temperatura_color;
            set => SetProperty(ref switch_temperatura_color, value);
        }



        //___Type_datchikov_temperatur_Items______________________________________________________________
        private List<string> type_datchikov_temperatur_Items;
        public List<string> Type_datchikov_temperatur_Items
        {
            get => type_datchikov_temperatur_Items;
            set => SetProperty(ref type_datchikov_temperatur_Items, value);
        }

        //___Type_datchikov_temperatur_IsEnabled______________________________________________________________
        private bool type_datchikov_temperatur_IsEnabled;
        /// <summary>
        /// Before Switch_temperatura is first set, this flag, the Ro flag and the fixed-value flag
        /// start false. The min and max flags start true.
        /// </summary>
        public bool Type_datchikov_temperatur_IsEnabled
        {
            get => type_datchikov_temperatur_IsEnabled;
            set => SetProperty(ref type_datchikov_temperatur_IsEnabled, value);
        }


        //___Type_datchikov_temperatur______________________________________________________________
        private object type_datchikov_temperatur_original = null;
        private int type_datchikov_temperatur;
        private Microsoft.Maui.Graphics.Color type_datchikov_temperatur_color;
        /// <summary>
        /// Type_datchikov_temperatur_Items must be set before this property is assigned.
        /// Out-of-range indexes fall back to 0 and are marked as changed.
        /// </summary>
        public int Type_datchikov_temperatur
        {
            get => type_datchikov_temperatur;
            set
            {
                if (value >= Type_datchikov_temperatur_Items.Count)
                {
                    value = 0;
                    type_datchikov_temperatur_original = -1;
                }

                // This baseline works the same way as the one for Switch_temperatura. It is
                // recorded once, after the fallback to 0.
                if (type_datchikov_temperatur_original == null) type_datchikov_temperatur_original = value;

                if (value != (int)type_datchikov_temperatur_original)
                {
                    Type_datchikov_temperatur_color = Colors.Yellow;
                }
                else
                {
                    Type_datchikov_temperatur_color = Colors.White;
                }

                // Unlike Switch_temperatura, this selector changes no enabled states. It only
                // stores the index and sets its colour.
                SetProperty(ref type_datchikov_temperatur, value);
            }
        }

        //___Type_datchikov_temperatur_color______________________________________________________________
        public Microsoft.Maui.Graphics.Color Type_datchikov_temperatur_color
        {
            get => type_datchikov_temperatur_color;
            set => SetProperty(ref type_datchikov_temperatur_color, value);
        }




        //___Ro_datchikov_temperatur_Items______________________________________________________________
        private List<string> ro_datchikov_temperatur_Items;
        public List<string> Ro_datchikov_temperatur_Items
        {
            get => ro_datchikov_temperatur_Items;
            set => SetProperty(ref ro_datchikov_temperatur_Items, value);
        }

        //___Ro_datchikov_temperatur_IsEnabled______________________________________________________________
        private bool ro_datchikov_temperatur_IsEnabled;
        public bool Ro_datchikov_temperatur_IsEnabled
        {
            get => ro_datchikov_temperatur_IsEnabled;
            set => SetProperty(ref ro_datchikov_temperatur_IsEnabled, value);
        }


        //___Ro_datchikov_temperatur______________________________________________________________
        private object ro_datchikov_temperatur_original = null;
        private int ro_datchikov_temperatur;
        private Microsoft.Maui.Graphics.Color ro_datchikov_temperatur_color;
        /// <summary>
        /// Ro_datchikov_temperatur_Items must be set first. It uses the same fallback to 0 with a
        /// -1 baseline as the other selectors.
        /// </summary>
        public int Ro_datchikov_temperatur
        {
            get => ro_datchikov_temperatur;
            set
            {
                if (value >= Ro_datchikov_temperatur_Items.Count)
                {
                    value = 0;
                    ro_datchikov_temperatur_original = -1;
                }

                // This baseline is independent of the Type selector's baseline, so each selector
                // tracks its own first value.
                if (ro_datchikov_temperatur_original == null) ro_datchikov_temperatur_original = value;

                if (value != (int)ro_datchikov_temperatur_original)
                {
                    Ro_datchikov_temperatur_color = Colors.Yellow;
                }
                else
                {
                    Ro_datchikov_temperatur_color = Colors.White;
                }

                SetProperty(ref ro_datchikov_temperatur, value);
            }
        }

        //___Ro_datchikov_temperatur_color______________________________________________________________
        public Microsoft.Maui.Graphics.Color Ro_datchikov_temperatur_color
        {
            get => ro_datchikov_temperatur_color;
            set => SetProperty(ref ro_datchikov_temperatur_color, value);
        }


        //___Temperatura_value_IsEnabled______________________________________________________________
        private bool temperatura_value_IsEnabled;
        public bool Temperatura_value_IsEnabled
        {
            get => temperatura_value_IsEnabled;
            set => SetProperty(ref temperatura_value_IsEnabled, value);
        }

        //___Temperatura_value______________________________________________________________
        private string temperatura_value;
        /// <summary>
        /// This holds the first string assigned. A null first value leaves it null, so the next
        /// assignment becomes the baseline instead.
        /// </summary>
        private object temperatura_value_original;
        /// <summary>
        /// The colour field is named temperatura_color, not temperatura_value_color. The view binds
        /// to Temperatura_color.
        /// </summary>
        private Microsoft.Maui.Graphics.Color temperatura_color;
        /// <summary>
        /// Accepts 0 to 180 inclusive. The first assignment becomes the baseline and is stored
        /// without validation.
        /// </summary>
        public string Temperatura_value
        {
            get => temperatura_value;
            set
            {
                if (temperatura_value_original == null)
                {
                    temperatura_value_original = value;
                    // After this first store the code goes on to validation. A loaded value such
                    // as "200" is therefore kept and shown, but its colour ends up red, because
                    // 200 is above 180.
                    SetProperty(ref temperatura_value, value);
                }

                // The comparison is between raw strings, so "50" and "50.0" count as a change even
                // though they parse to the same number.
                if (value != (string)temperatura_value_original)
                {
                    this.Temperatura_color = Colors.Yellow;
                }
                else
                {
                    this.Temperatura_color = Colors.White;
                }


                double value_dd;
                // The comma is mapped to a dot and then parsed in the invariant culture, as on the
                // flow screen.
                if (!Double.TryParse(value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value_dd))
                {
                    // Empty text and text such as "abc" end here. The field shows red and the
                    // backing field keeps its previous accepted value.
                    Temperatura_color = Colors.Red;
                    return;
                }
                // Both bounds are inclusive, so "0" and "180" are stored, while "180.5" and "-0.1"
                // are rejected.
                if ((value_dd < 0) || (value_dd > 180))
                {
                    Temperatura_color = Colors.Red;
                    return;
                }

                // A valid first assignment reaches this line too, so the same string is passed to
                // SetProperty twice on that call.
                SetProperty(ref temperatura_value, value);
            }
        }

        //___Temperatura_color______________________________________________________________
        public Microsoft.Maui.Graphics.Color Temperatura_color
        {
            get => temperatura_color;
            set => SetProperty(ref temperatura_color, value);
        }



        //___Temperatura_MinValue_IsEnabled______________________________________________________________
        private bool temperatura_MinValue_IsEnabled = true;
        public bool Temperatura_MinValue_IsEnabled
        {
            get => temperatura_MinValue_IsEnabled;
            set => SetProperty(ref temperatura_MinValue_IsEnabled, value);
        }

        //___Temperatura_MinValue______________________________________________________________
        private string temperatura_MinValue;
        private object temperatura_MinValue_original;
        /// <summary>
        /// The min and max fields have separate baselines and colours. A change to one never
        /// recolours the other.
        /// </summary>
        private Microsoft.Maui.Graphics.Color temperatura_MinValue_color;
        /// <summary>
        /// The range depends on PeremenText. It is -40 to 0 for the "Переменная tokr" variable and
        /// 0 to 180 otherwise. PeremenText should be set before the values, or the wrong range
        /// applies.
        /// </summary>
        public string Temperatura_MinValue
        {
            get => temperatura_MinValue;
            set
            {
                // The first value is stored before the PeremenText check. A loaded minimum outside
                // the current range still shows in the entry, but in red.
                if (temperatura_MinValue_original == null)
                {
                    temperatura_MinValue_original = value;
                    SetProperty(ref temperatura_MinValue, value);
                }

                if (value != (string)temperatura_MinValue_original)
                {
                    Temperatura_MinValue_color = Colors.Yellow;
                }
                else
                {
                    Temperatura_MinValue_color = Colors.White;
                }


                double value_dd;
                if (!Double.TryParse(value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value_dd))
                {
                    Temperatura_MinValue_color = Colors.Red;
                    return;
                }
                // This is an exact string match, so any difference in spelling or spacing selects
                // the 0 to 180 range.
                if (this.PeremenText == ("Переменная tokr"))
                {
                    // For the tokr variable, a minimum of -40 is accepted and a minimum of 1 is
                    // rejected.
                    if ((value_dd < -40) || (value_dd > 0))
                    {
                        // When the value is out of range, the yellow or white set above is
                        // replaced by red, and nothing is stored.
                        Temperatura_MinValue_color = Colors.Red;
                    
                        return;
                    }
                    // A value stored in this branch may lie outside 0 to 180. For example, "-20"
                    // is kept for the tokr variable but would be rejected in the other branch.
                    SetProperty(ref temperatura_MinValue, value);
                }
                else
                {
                    // Outside the tokr case, "-5" is rejected here, while "150" is accepted even
                    // though it would exceed the tokr limit.
                    if ((value_dd < 0) || (value_dd > 180))
                    {
                        Temperatura_MinValue_color = Colors.Red;

                        return;
                    }
                    // Both branches store the same way. Only the accepted range differs, depending
                    // on PeremenText at the moment of the call.
                    SetProperty(ref temperatura_MinValue, value);
                }

                
            }
        }

        //___Temperatura_MinValue_color______________________________________________________________
        public Microsoft.Maui.Graphics.Color Temperatura_MinValue_color
        {
            get => temperatura_MinValue_color;
            set => SetProperty(ref temperatura_MinValue_color, value);
        }



        //___Temperatura_MaxValue_IsEnabled______________________________________________________________
        private bool temperatura_MaxValue_IsEnabled = true;
        public bool Temperatura_MaxValue_IsEnabled
        {
            get => temperatura_MaxValue_IsEnabled;
            set => SetProperty(ref temperatura_MaxValue_IsEnabled, value);
        }

        //___Temperatura_MaxValue______________________________________________________________
        private string temperatura_MaxValue;
        private object temperatura_MaxValue_original;
        private Microsoft.Maui.Graphics.Color temperatura_MaxValue_color;
        /// <summary>
        /// The range is 0 to 100 for the "Переменная tokr" variable and 0 to 180 otherwise. This
        /// setter does not check the value against Temperatura_MinValue.
        /// </summary>
        public string Temperatura_MaxValue
        {
            get => temperatura_MaxValue;
            set
            {
                // As with the minimum, the first value is stored before its range is checked, so
                // it may then be shown in red.
                if (temperatura_MaxValue_original == null)
                {
                    temperatura_MaxValue_original = value;
                    SetProperty(ref temperatura_MaxValue, value);
                }

                if (value != (string)temperatura_MaxValue_original)
                {
                    Temperatura_MaxValue_color = Colors.Yellow;
                }
                else
                {
                    Temperatura_MaxValue_color = Colors.White;
                }


                double value_dd;
                if (!Double.TryParse(value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value_dd))
                {
                    Temperatura_MaxValue_color = Colors.Red;
                    return;
                }
                // This uses the same exact PeremenText match as Temperatura_MinValue, so the two
                // ranges switch together.
                if (this.PeremenText == ("Переменная tokr"))
                {
                    // For tokr, "100" is accepted and "101" is red. Outside tokr, "101" would be
                    // stored, because that branch allows up to 180.
                    if ((value_dd < 0) || (value_dd > 100))
                    {
                        Temperatura_MaxValue_color = Colors.Red;
                        return;
                    }
                    // The upper limit here is 100, while the tokr minimum field allows at most 0.
                    // A tokr pair therefore spans at most -40 to 100.
                    SetProperty(ref temperatura_MaxValue, value);
                }
                else
                {
                    if ((value_dd < 0) || (value_dd > 180))
                    {
                        Temperatura_MaxValue_color = Colors.Red;
                        return;
                    }
                    // Nothing here compares the maximum with the minimum. A maximum below the
                    // stored minimum is accepted if it is within its own range.
                    SetProperty(ref temperatura_MaxValue, value);
                }
            }
        }

        //___Temperatura_MaxValue_color______________________________________________________________
        public Microsoft.Maui.Graphics.Color Temperatura_MaxValue_color
        {
            get => temperatura_MaxValue_color;
            set => SetProperty(ref temperatura_MaxValue_color, value);
        }
    }
}
