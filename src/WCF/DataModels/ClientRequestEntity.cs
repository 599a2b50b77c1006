using System.Collections;
using System.Data;

namespace Brisalin.LANLEVO.PRD.WCF.DataModels
{
    /// <summary>
    /// 客户端请求实体
    /// </summary>
    public class ClientRequestEntity
    {
        /// <summary>
        /// 请求参数（没有的键取得null）
        /// </summary>
        public Hashtable Properties { get; } = new Hashtable();

        /// <summary>
        /// 请求数据
        /// </summary>
        public DataSet Data { get; set; }
    }
}
