// Stand-in for Microsoft.Bcl.Async, which no registry here serves: TaskEx hands on to Task.Run.
namespace System.Threading.Tasks
{
    public static class TaskEx
    {
        public static Task Run(Action action) => Task.Run(action);

        public static Task<TResult> Run<TResult>(Func<TResult> function) => Task.Run(function);
    }
}
