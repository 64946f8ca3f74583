/*
 * Stored verification row; with UserCode as the key, SaveRecord keeps one latest code per user and
 * Verify reads SendDate for expiry.
 */
using System;
using System.Web;
using Grady.Core;

namespace API.Web.Models
{
    public class SmsVerificationCode : ModelBase
    {
        [PrimaryKey]
        public string UserCode { get; set; }

        public string Mobile { get; set; }

        public string VerificationCode { get; set; }

        public DateTime SendDate { get; set; }
    }
}
