/*
 * Plain property bags, one object per profiler row, holding no logic, so whatever fills them
 * decides the units and values.
 */
namespace KankuruChart
{
    /// <summary>
    /// Une ligne du profiler des procédures stockées (K_Instance.GetLiveSPProfiler)
    /// </summary>
    public class SPProfiler
    {
        /// <summary>
        /// These counters are int, so a total above 2,147,483,647 cannot be held here; SPProfiler2
        /// and QueryProfiler keep the same counters as long.
        /// </summary>
        public int Cpu { get; set; }
        public string DbName { get; set; }
        public int ElapsedTime { get; set; }
        public int ExecutionCount { get; set; }
        public int LogicalRead { get; set; }
        public int LogicalWrite { get; set; }
        public string ObjectName { get; set; }
        public int PhysicalRead { get; set; }
    }

    /// <summary>
    /// Une ligne du profiler des procédures stockées, compteurs en long (K_Instance.GetLiveSPProfiler2)
    /// </summary>
    public class SPProfiler2
    {
        public long Cpu { get; set; }
        public string DbName { get; set; }
        public long ElapsedTime { get; set; }
        public long ExecutionCount { get; set; }
        public long LogicalRead { get; set; }
        public long LogicalWrite { get; set; }
        public string ObjectName { get; set; }
        public long PhysicalRead { get; set; }
        /// <summary>
        /// Beyond SPProfiler's fields, each row also carries the database and object ids and the
        /// plan handle, which is kept as a string.
        /// </summary>
        public int DatabaseId { get; set; }
        public int ObjectId { get; set; }
        public string PlanHandle { get; set; }
    }

    /// <summary>
    /// Une ligne du profiler des requêtes (K_Instance.GetLiveQueryProfiler)
    /// </summary>
    public class QueryProfiler
    {
        public long Cpu { get; set; }
        public string DbName { get; set; }
        public long ElapsedTime { get; set; }
        public long ExecutionCount { get; set; }
        public long LogicalRead { get; set; }
        public long LogicalWrite { get; set; }
        /// <summary>
        /// Query takes the place of ObjectName, and there is no ObjectId or PlanHandle.
        /// </summary>
        public string Query { get; set; }
        public long PhysicalRead { get; set; }
        public int DatabaseId { get; set; }
    }
}
