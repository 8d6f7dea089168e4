/*
 * Response envelope carrying a status flag, user and developer messages, a tracking id and a
 * payload.
 */
using System;

namespace TaldaZo.Model.Api
{
    public class APIResult<T> where T : class
    {
        public bool status { get; set; }
        public string userMessege { get; set; }
        public T data { get; set; }
        public Guid tracID { get; set; }
        public string devMessege { get; set; }
    }
}
