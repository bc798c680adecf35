/*
 * Names four database providers: SQLite, PostgreSQL, MySQL and SQL Server.
 */
namespace Zallelor.Auth.Data;
public enum DbType
{
    SQLite,
    PostgreSQL,
    MySQL,
    SqlServer
}
