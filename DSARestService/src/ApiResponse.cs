/*
 * Carries a status code and message along with an arbitrary response payload object.
 */
using Newtonsoft.Json;

namespace DSARestService
{
    public class ApiResponse
    {
        public int StatusCode { get; set; }

        public string Message { get; set; }

        public object Response { get; set; }

        public ApiResponse()
        {
        }
    }
}
