namespace Brisalin.LANLEVO.PRD.Service.DataModels
{
    /// <summary>
    /// 服务端内部用用户信息类
    /// </summary>
    public class SUserInfo
    {
        /// <summary>
        /// 用户ID
        /// </summary>
        public int UserID { get; set; }

        /// <summary>
        /// 用户编码
        /// </summary>
        public string UserCode { get; set; }

        /// <summary>
        /// 账套ID
        /// </summary>
        public int AccountID { get; set; }
    }
}
