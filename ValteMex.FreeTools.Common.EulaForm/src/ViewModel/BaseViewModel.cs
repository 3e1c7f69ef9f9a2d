/*
 * Keeps a list of errors per property and raises the change events that go with it.
 * SetPropertyErrors stores a list, sets HasErrors from whether any stored list is non-empty, then
 * raises ErrorsChanged for that property and PropertyChanged for HasErrors. Setting HasErrors to
 * false removes every stored list and raises ErrorsChanged for each property it removed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace ValteMex.FreeTools.Common.EulaForm.ViewModel
{
    /// <summary>
    /// Raises property changes and reports per-property errors the way WPF bindings read them.
    /// </summary>
    internal abstract class BaseViewModel : INotifyPropertyChanged, INotifyDataErrorInfo
    {
        private readonly Dictionary<string, List<string>> propertyErrors = new Dictionary<string, List<string>>();

        public event PropertyChangedEventHandler PropertyChanged;

        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        private bool hasErrors;

        /// <summary>
        /// Setting false drops every property's errors, so a cleared field shows none.
        /// </summary>
        public bool HasErrors
        {
            get => hasErrors;
            set
            {
                hasErrors = value;
                if (!value)
                {
                    // ToList copies the keys first, because removing entries while enumerating the
                    // dictionary's live Keys would throw.
                    foreach (var propertyName in propertyErrors.Keys.ToList())
                    {
                        propertyErrors.Remove(propertyName);
                        ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
                    }
                }
            }
        }

        public IEnumerable GetErrors(string propertyName)
        {
            // A null or unknown name returns null, not an empty sequence.
            return propertyName != null && propertyErrors.TryGetValue(propertyName, out var errors) ? errors : null;
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected void SetPropertyErrors(string propertyName, List<string> errors)
        {
            propertyErrors[propertyName] = errors;
            // An empty list counts as no error. With {A: [], B: ["x"]} HasErrors is true. With
            // only {A: []} it is false, and the setter then removes A's entry. ErrorsChanged is
            // then raised for A a second time on the next line.
            HasErrors = propertyErrors.Values.Any(e => e.Count > 0);
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
            OnPropertyChanged(nameof(HasErrors));
        }
    }
}
