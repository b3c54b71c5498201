namespace Entities.Entities
{
    /// <summary>
    /// A table whose newest LastUpdateTime is the watermark for the next download.
    /// </summary>
    public interface ILastUpdateTime
    {
        DateTime? LastUpdateTime { get; set; }
    }

    /// <summary>
    /// A table whose newest ModifyTime is the watermark for the next download.
    /// </summary>
    public interface IModifyTime
    {
        DateTime? ModifyTime { get; set; }
    }
}
