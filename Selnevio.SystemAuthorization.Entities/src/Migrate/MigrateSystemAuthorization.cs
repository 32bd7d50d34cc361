/*
 * Runs the system authorization migrations in order, app reference data before the test company,
 * and logs when it starts and ends.
 */
using System;

namespace Selnevio.SystemAuthorization.Entities.Migrate
{
    public class MigrateSystemAuthorization
    {
        public static void Migrate(IFreeSql freeSql)
        {
            Console.WriteLine("Migrate Beging");
            //系统
            #region 系统认证
            AppMigrate.Migrate(freeSql);
            CompanyMigrate.Migrate(freeSql);
            freeSql.Select<AppClientAuthInfo>();
            #endregion
            Console.WriteLine("Migrate End");
        }
    }
}
