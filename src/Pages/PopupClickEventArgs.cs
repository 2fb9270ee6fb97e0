/*
 * Event data that carries a single yes-or-no choice, given at construction and still replaceable
 * afterward through the public setter.
 */
using System;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MeltaNor.Pages
{
    public class PopupClickEventArgs : EventArgs
    {
        public PopupClickEventArgs(YesNo value)
        {
            Selected = value;
        }
        public YesNo Selected { get; set; }
        public enum YesNo
        {
            Yes,
            No
        }
    }
}
