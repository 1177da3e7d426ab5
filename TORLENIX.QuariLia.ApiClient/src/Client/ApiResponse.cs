/*
 * Result of one REST call: the deserialized answer, the HTTP status code and, on failure, the
 * error body (or the reason phrase when the body is empty).
 */
namespace TORLENIX.QuariLia.ApiClient.Client
{
    public class ApiResponse<T>
    {
        public T Data { get; set; }
        public bool IsSuccessStatusCode { get; set; }
        public int StatusCode { get; set; }
        public string StatusDescription { get; set; }
    }
}
