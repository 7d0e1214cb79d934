using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.SqlServer;
using System.Data.Entity.SqlServerCompact;
using System.Data.SqlServerCe;
using CheckBox5_1_Workbench.Data;

namespace CheckBox5_1_Workbench.Configs
{
    /// <summary>
    /// Entity Framework set-up of CheckBoxDb: providers for the local SQL CE file and for SQL
    /// Server. The contexts are built from raw connection strings, so the default connection
    /// factory decides which kind of connection they get: SQL Server when config.xml says
    /// SQL_USE_EXT_SERVER = "True", else SQL CE.
    /// </summary>
    public class CbxDbConfiguration : DbConfiguration
    {
        public CbxDbConfiguration()
        {
            SetProviderFactory(SqlCeProviderServices.ProviderInvariantName, SqlCeProviderFactory.Instance);
            SetProviderServices(SqlCeProviderServices.ProviderInvariantName, SqlCeProviderServices.Instance);
            SetProviderServices(SqlProviderServices.ProviderInvariantName, SqlProviderServices.Instance);

            if (Config.GetValue(CONFIG.SQL_USE_EXT_SERVER) == "True")
            {
                SetDefaultConnectionFactory(new SqlConnectionFactory());
            }
            else
            {
                SetDefaultConnectionFactory(new SqlCeConnectionFactory(SqlCeProviderServices.ProviderInvariantName));
            }
        }
    }
}
