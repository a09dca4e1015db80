namespace Cqm.Shared.BackgroundQueue
{
    public interface IJob
    {
        string Id { get; }
        string Tenant { get; }
        // Used for the UI
        string Name { get; }
    }
}
