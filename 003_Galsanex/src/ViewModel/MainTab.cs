/*
 * A menu tab keyed by an edit-record view model that also serves as a record-type tab. It always
 * reports itself as showing, and its bar colour is the key's Color, or null when there is no key.
 */
using System;
using System.Threading.Tasks;
using Galsanex.Storage.Data;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

namespace Galsanex.ViewModel
{
    public class MainTab : MenuItem<EditRecordViewModel>, IRecordTypeTab
    {
        public MainTab(Action<MenuItem<EditRecordViewModel>> action, EditRecordViewModel key, string displayName, AppIcon icon) 
            : base(action, key, displayName, icon)
        {
        }

        /// <summary>
        /// The async-action form defaults the icon to none and passes two false flags to the base
        /// class.
        /// </summary>
        public MainTab(Func<MenuItem<EditRecordViewModel>, Task> action, EditRecordViewModel key, string displayName, AppIcon icon = AppIcon.None) 
            : base(action, key, displayName, icon, false, false)
        {
        }

        #region IRecordTypeTab

        public bool IsShowing => true;
        public string TabBarColor => Key?.Color;

        #endregion
    }
}
