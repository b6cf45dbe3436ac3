/*
 * Holds the process-wide SQL connection and its connection string; Listen locks on cnn.
 */
using System.Data.SqlClient;

namespace WebPatrolServer8
{
    public static class CDatabase
    {
        public static System.Data.SqlClient.SqlConnection cnn = new SqlConnection();
        public static string CnnStr = "";
    }
}
