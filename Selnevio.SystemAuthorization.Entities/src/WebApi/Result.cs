/*
 * Wraps API response data with a success flag; a bare constructor call gives the default value and
 * success set to true.
 */
namespace Selnevio.SystemAuthorization.Entities.WebApi
{
    public class Result<DataT>
    {
        public Result(DataT data = default, bool success = true)
        {
            Data = data;
            Success = success;
        }
        /// <summary>
        /// 是否成功
        /// </summary>
        public bool Success { get; set; }
        /// <summary>
        /// 数据
        /// </summary>
        public DataT Data { get; set; }
    }
}
