/*
 * Generic contract to save an opt-in record of type T and read one back.
 */
namespace ValteMex.FreeTools.Common.EulaForm.OptIn
{
    public interface IOptInLocalStorage<T>
        where T : IOptIn
    {
        void Save(T optIn);

        T Read();
    }
}
