namespace BribeRo.serviceinterfaces
{
    /// <summary>
    /// What every callback contract of the services is; the subscription repositories and queues
    /// take only these.
    /// </summary>
    public interface IBaseCallback
    {
    }
}
