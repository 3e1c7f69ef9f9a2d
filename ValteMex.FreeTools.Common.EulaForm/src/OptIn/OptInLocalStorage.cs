using ValteMex.FreeTools.Common.EulaForm.Model;

namespace ValteMex.FreeTools.Common.EulaForm.OptIn
{
    /// <summary>
    /// Stores an opt-in's email address through the registry abstraction under one fixed value
    /// name, and builds a fresh T from that value on read.
    /// </summary>
    internal sealed class OptInLocalStorage<T> : IOptInLocalStorage<T> where T : IOptIn, new()
    {
        private IOptInRegistry registry;

        public OptInLocalStorage(IOptInRegistry registry)
        {
            this.registry = registry;
        }

        public void Save(T optIn)
        {
            registry.Set("OptInEmailAddress", optIn.EmailAddress);
        }

        public T Read()
        {
            // A missing registry key yields the "" default, so Read always returns an instance.
            return new T
            {
                EmailAddress = registry.GetString("OptInEmailAddress", "")
            };
        }
    }
}
