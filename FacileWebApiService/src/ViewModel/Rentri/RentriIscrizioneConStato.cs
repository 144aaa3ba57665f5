/*
 * Describes a certificate-info response as nested plain objects: CertInfoResponse points to one
 * Key, one Cert and one Auth, and Auth holds a list of AuthObject entries. There is no logic and
 * no serializer attribute, so each property binds by its exact lowercase or snake_case name.
 */
using System;
using System.Collections.Generic;
namespace FacileWebApiService.ViewModel.Rentri
{
    public class CertInfoResponse
    {
        public string description { get; set; }
        public string signature_qualifier { get; set; }
        public Key key { get; set; }
        public Cert cert { get; set; }
        public Auth auth { get; set; }
        public string scal { get; set; }
        public int multisign { get; set; }
        public string lang { get; set; }
    }
    public class Key
    {
        public string status { get; set; }
        public List<string> algo { get; set; }
        public int len { get; set; }
        public string curve { get; set; }
    }
    public class Cert
    {
        public string status { get; set; }
        /// <summary>
        /// Each certificate is one string entry, and the list keeps the order in which the entries
        /// were received.
        /// </summary>
        public List<string> certificates { get; set; }
        public string issuer_dn { get; set; }
        public string serial_number { get; set; }
        public string subject_dn { get; set; }
        /// <summary>
        /// valid_from and valid_to are non-nullable, so a missing value reads as DateTime.MinValue
        /// and not as null.
        /// </summary>
        public DateTime valid_from { get; set; }
        public DateTime valid_to { get; set; }
    }
    public class Auth
    {
        public string mode { get; set; }
        public string expression { get; set; }
        public List<AuthObject> objects { get; set; }
    }
    public class AuthObject
    {
        public string type { get; set; }
        public string id { get; set; }
        public string format { get; set; }
        public string generator { get; set; }
        public string label { get; set; }
        public string description { get; set; }
    }
}
