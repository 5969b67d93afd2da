/*
 * Envelopes for service calls: inputs carry a required key beside a typed payload, and outputs
 * carry a success flag and an error message beside a typed result.
 */
using System.ComponentModel.DataAnnotations;

namespace ALVOVIA.EmailCore.Domain
{
    public class EmailInputBase
    {
        [Required]
        public string ALVOVIAKey { get; set; }
    }
    public class EmailInput<T> : EmailInputBase
    {
        public T Data { get; set; }
    }

    public class EmailOutputBase
    {
        public bool IsSuccess { get; set; }
        public string ErrorMsg { get; set; }

    }
    public class EmailOutput<T> : EmailOutputBase
    {
        public T Result { get; set; }
    }
}
