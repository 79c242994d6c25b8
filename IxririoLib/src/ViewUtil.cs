/*
 * WinForms helpers for raising a form, turning on double buffering, running a delegate on the
 * form's thread, and filling or selecting combo box items. The combo helpers switch DropDownStyle:
 * a value found in the list is picked from a fixed list, while a value not in the list is shown as
 * an editable first entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Ixririo.Lib {
    public class ViewUtil {

        public static void ToFront(Form form) {
            // Setting and then clearing TopMost brings the form above other windows without
            // keeping it on top.
            form.TopMost = true;
            form.TopMost = false;
        }

        public static void EnableBuffered(Control ctrl) {
            var type = typeof(Control);
            // DoubleBuffered is protected on Control, so it is set through reflection.
            var property = type.GetProperty("DoubleBuffered",
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.NonPublic);
            property.SetValue(ctrl, true, null);
        }

        public static void InvokeInGuiThread(Form form, Delegate method) {
            // Off the UI thread the call is queued and returns at once, while on it the delegate
            // runs synchronously. The delegate must take no arguments.
            if (form.InvokeRequired) {
                form.BeginInvoke(method);
            } else {
                method.DynamicInvoke();
            }
        }

        public static void SetComboItems(ComboBox combo, List<string> list) {
            combo.SuspendLayout();
            combo.Items.Clear();
            combo.Items.AddRange(list.ToArray());
            if (list.Count != 0) {
                combo.SelectedIndex = 0;
            }
            combo.ResumeLayout();
        }
        public static void SetComboItems(ComboBox combo, List<string> list, string value) {
            value = TextUtil.NullToEmpty(value);
            combo.SuspendLayout();
            combo.Items.Clear();
            if (list.Contains(value)) {
                combo.Items.AddRange(list.ToArray());
                combo.DropDownStyle = ComboBoxStyle.DropDownList;
                combo.SelectedItem = value;
            } else {
                // A value not in the list is added first and selected, and the editable style lets
                // it show.
                combo.Items.Add(value);
                combo.Items.AddRange(list.ToArray());
                combo.DropDownStyle = ComboBoxStyle.DropDown;
                combo.SelectedIndex = 0;
            }
            combo.ResumeLayout();
        }
        // 値を持たない場合も、0番目選択
        public static void SelectComboIndex0(ComboBox combo) {
            if (combo.Items.Count != 0) {
                combo.SelectedIndex = 0;
            }
        }
        // 値を持たない場合は、""を一番目に入れて使う
        public static void SetComboItem(ComboBox combo, string value) {
            if (value == null) {
                value = "";
            }
            if (combo.Items.Contains(value)) {
                combo.SelectedItem = value;
                combo.DropDownStyle = ComboBoxStyle.DropDownList;
            } else {
                combo.Items.Insert(0, "");
                combo.SelectedIndex = 0;
                combo.Items[0] = value;
                combo.DropDownStyle = ComboBoxStyle.DropDown;
            }
        }

        public static void SelectCombo(ComboBox combo, object value, List<object> list) {
            for (int i = 0; i < list.Count; i++) {
                // Assumes the combo items are in the same order as list; a value that is not found
                // selects index 0.
                if (Equals(list[i], value)) {
                    combo.SelectedIndex = i;
                    return;
                }
            }
            combo.SelectedIndex = 0;
        }

    }

}
