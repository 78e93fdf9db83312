/*
 * Lists database server kinds; Default comes first, so it is the enum's zero value.
 */
namespace NorveFen
{
    public enum QXDBServer
    {
        Default,
        SQLServer,
        PostgreSQL,
        SQLite,
        MariaDB,
        Oracle
    }
}
