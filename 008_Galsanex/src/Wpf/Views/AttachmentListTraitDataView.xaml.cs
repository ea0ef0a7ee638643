/*
 * Links an attachment list view to an AttachmentArrayEditor by storing itself in the editor's Tag
 * and subscribing to the editor's Clean event. It undoes that link when the data context changes,
 * when Clean fires, or when the view leaves the visual tree. Dropped files are added to the editor
 * one at a time through AddCommand. IsDragging reports the drag state through PropertyChanged so
 * that bindings can react to it.
 */
using Galsanex.ViewModel.TraitDataValues.Editors;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace Galsanex.Wpf.Views
{
    /// <summary>
    /// Interaction logic for AttachmentListTraitDataView.xaml
    /// </summary>
    public partial class AttachmentListTraitDataView : UserControl, INotifyPropertyChanged
    {
        private bool _isDragging;
        private AttachmentArrayEditor _viewModel;

        /// <summary>
        /// Initializes a new instance of the <see cref="AttachmentListTraitDataView"/> class.
        /// </summary>
        public AttachmentListTraitDataView()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
        }

        /// <summary>
        /// Gets or sets a <see cref="bool"/> which reflects drag/drop into the view.
        /// </summary>
        public bool IsDragging
        {
            get => _isDragging;
            set
            {
                _isDragging = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        
        /// <summary>
        /// Detaching from the previous editor before attaching to the new one leaves only the
        /// current editor pointing at this view. Setting Tag is what AttachmentListInputItem waits
        /// for before running a pending browse or camera command.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (_viewModel is not null)
            {
                Cleanup();
            }

            _viewModel = DataContext as AttachmentArrayEditor;
            
            if (_viewModel is not null)
            {
                _viewModel.Clean += OnClean;
                _viewModel.Tag = this;
            }
            else
            {
                Cleanup();
            }
        }
        
        private void OnClean(object sender, EventArgs e) => Cleanup();
        
        protected override void OnVisualParentChanged(DependencyObject oldParent)
        {
            base.OnVisualParentChanged(oldParent);

            // Runs only on removal from the tree, not on the first attach, where oldParent is
            // null.
            if (VisualParent is null && oldParent is not null)
            {
                Cleanup();
            }
        }

        /// <summary>
        /// Clearing Tag marks the view as gone, so later browse or camera clicks in
        /// AttachmentListInputItem are deferred instead of run directly. _viewModel is kept, so a
        /// later call repeats the same steps on the same editor.
        /// </summary>
        private void Cleanup()
        {
            if (_viewModel is not null)
            {
                _viewModel.ActionKeys = null;
                _viewModel.Clean -= OnClean;
                _viewModel.Tag = null;
            }
        }

        private async void OnDrop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var dataContext = (AttachmentArrayEditor)DataContext;
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                
                if (files is null)
                {
                    return;
                }
                
                foreach(var file in files)
                {
                    // Files are awaited in sequence, so each AddCommand finishes before the next
                    // one starts. ConfigureAwait(true) keeps the continuation, including the
                    // IsDragging reset, on the UI thread.
                    await dataContext.AddCommand.ExecuteAsync(file).ConfigureAwait(true);
                }
            }

            IsDragging = false;
        }

        private void DragStart(object sender, DragEventArgs e) => IsDragging = true;

        private void DragEnd(object sender, DragEventArgs e) => IsDragging = false;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
