namespace Zallelor.Auth.Core.Options
{
    /// <summary>
    /// Supported database types for authentication system
    /// </summary>
    public enum DbType
    {
        /// <summary>
        /// SQLite database
        /// </summary>
        SQLite,
        
        /// <summary>
        /// PostgreSQL database
        /// </summary>
        PostgreSQL,
        
        /// <summary>
        /// MySQL database
        /// </summary>
        MySQL,
        
        /// <summary>
        /// SQL Server database
        /// </summary>
        SqlServer
    }
}
