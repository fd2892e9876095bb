/*
 * Wraps one data record with a selection flag for binding and raises PropertyChanged only when
 * IsSelected actually changes. CreateDataPlan reads IsSelected to choose which records to plan and
 * takes RecordIndex, RecordNumber and Record from here.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using TalviRen.Core.Data;

namespace TalviRen.App.Services.Printing
{
    public sealed class PrintJobRecordSelection : INotifyPropertyChanged
    {
        private bool _isSelected;

        public PrintJobRecordSelection(VariableDataRecordContext record, bool isSelected = true)
        {
            Record = record ?? throw new ArgumentNullException(nameof(record));
            _isSelected = isSelected;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public VariableDataRecordContext Record { get; }

        public int RecordIndex => Record.RecordIndex;

        /// <summary>
        /// This is the one-based number shown to the user, so record index 0 is record 1.
        /// </summary>
        public int RecordNumber => Record.RecordIndex + 1;

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value)
                {
                    return;
                }

                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
