/*
 * Carries a success flag, a status text and an optional payload object in one result.
 */
namespace NativeService
{
    public class Response
    {
        public Response(bool Success, string Status = "", object Entity = null)
        {
            this.Success = Success;
            this.Status = Status;
            this.Entity = Entity;
        }
        public bool Success { get; set; }
        public string Status { get; set; }
        public object Entity;        
    }
}
