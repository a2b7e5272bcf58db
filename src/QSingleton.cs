/*
 * Gives one shared instance of T per type argument, built by T's parameterless constructor.
 */
namespace LorleFen.Shared.Common
{
    public class QSingleton<T> where T : new()
    {
        private static readonly T instance = new T();

        public static T Instance
        {
            get { return instance; }
        }
    }
}
