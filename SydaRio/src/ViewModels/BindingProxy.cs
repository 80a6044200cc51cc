/*
 * A Freezable that holds one Data value, so that elements outside the visual tree can reach a
 * DataContext through a resource.
 */
using System.Windows;

namespace SydaRio.ViewModels
{
    /// <summary>
    /// Needed for Bindings in a DataGrid Column of a different DataContext
    /// </summary>
    public class BindingProxy : Freezable
    {
        #region Overrides of Freezable

        /// <summary>
        /// Freezable needs this factory to create copies of the object.
        /// </summary>
        protected override Freezable CreateInstanceCore()
        {
            return new BindingProxy();
        }

        #endregion

        public static readonly DependencyProperty DataProperty =
            DependencyProperty.Register("Data", typeof (object), typeof (BindingProxy), new UIPropertyMetadata(null));

        public object Data
        {
            get { return GetValue(DataProperty); }
            set { SetValue(DataProperty, value); }
        }
    }
}
