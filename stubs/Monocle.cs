// Stand-in for the game's engine Monocle: only the members that the mod calls, and what its host sets.
using System.Collections;

namespace Monocle
{
    public static class Engine
    {
        public static Scene? Scene { get; set; }
    }

    public class Scene { }

    /// <summary>
    /// Yielded by a coroutine: the engine runs Inner to its end before the coroutine goes on.
    /// </summary>
    public class SwapImmediately
    {
        public IEnumerator Inner { get; }

        public SwapImmediately(IEnumerator inner) => Inner = inner;
    }
}
