namespace Agent.Core.Services
{
    /// <summary>
    /// Hands out the shared objects (repositories, settings) that services look up at run time.
    /// </summary>
    public interface IDependencyResolver
    {
        T Resolve<T>();
    }
}
