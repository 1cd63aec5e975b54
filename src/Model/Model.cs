/*
 * Serializable data holders for certificates, client sessions, issuers, registration data and SQL
 * requests and responses, each deriving from ViewModelBase so that bindings can observe them.
 * Every setter follows one pattern: it compares the incoming value with the backing field, and
 * only when they differ does it store the value and raise OnPropertyChanged with the property's
 * name as a literal string. SqlRequest maps names to SqlParam entries. SqlResponse maps names to
 * SqlAnswer objects, each holding its own SqlParam map, a DataSet and an error text. ClientInfo
 * gathers one client's identifiers, session, certificate status, several DateInfo lists and files
 * keyed by Guid.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Security.Cryptography.X509Certificates;
using System.Data;

using Valdeto.Mig.Common;
using Valdeto.Mig.WCFLibrary;

namespace Valdeto.Mig.Model
{
    /// <summary>
    /// Holds two separate lists of certificate entries, one for signers and one for co-signers.
    /// Inside this namespace the name X509Certificate means this class, not the framework type
    /// imported by the using directive, because types of the enclosing namespace are found before
    /// imported ones.
    /// </summary>
    [Serializable]
    public class X509Certificate : ViewModelBase
    {
        /// <summary>
        /// Both lists start empty rather than null, so callers can add to them directly. Adding or
        /// removing items raises no notification; only assigning a different list instance does,
        /// because List&lt;T&gt; is compared by reference.
        /// </summary>
        private List<X509CertificateAtom> _signedX509 = new List<X509CertificateAtom>();
        public List<X509CertificateAtom> SignedX509
        {
            get
            {
                return _signedX509;
            }
            set
            {
                if (_signedX509 != value)
                {
                    _signedX509 = value;
                    // The string must match the property name exactly, or a binding listening for
                    // SignedX509 will not refresh; a rename has to change both.
                    OnPropertyChanged("SignedX509");
                }
            }
        }

        /// <summary>
        /// Kept apart from SignedX509; nothing in this class moves entries between the two lists.
        /// </summary>
        private List<X509CertificateAtom> _cosignedX509 = new List<X509CertificateAtom>();
        public List<X509CertificateAtom> CosignedX509
        {
            get
            {
                return _cosignedX509;
            }
            set
            {
                if (_cosignedX509 != value)
                {
                    _cosignedX509 = value;
                    OnPropertyChanged("CosignedX509");
                }
            }
        }
    }

    /// <summary>
    /// Pairs one framework certificate with a validity flag; the flag is plain data, and nothing
    /// here computes it from the certificate.
    /// </summary>
    [Serializable]
    public class X509CertificateAtom : ViewModelBase
    {
        /// <summary>
        /// Starts null, so readers must check it before using the certificate.
        /// </summary>
        private X509Certificate2 _x509 = null;
        public X509Certificate2 X509
        {
            get { return _x509; }
            set
            {
                if (_x509 != value)
                {
                    _x509 = value;
                    OnPropertyChanged("X509");
                }
            }
        }

        /// <summary>
        /// Defaults to false, so a new entry counts as not valid until something sets the flag.
        /// </summary>
        private bool _valid = false;
        public bool Valid
        {
            get { return _valid; }
            set
            {
                if (_valid != value)
                {
                    _valid = value;
                    OnPropertyChanged("Valid");
                }
            }
        }
    }

    [Serializable]
    public class X509CertificateList : ViewModelBase
    {
        /// <summary>
        /// ListX509 holds instances of the model's own X509Certificate class, each with its signer
        /// and co-signer lists, not framework certificates.
        /// </summary>
        private List<X509Certificate> _x509List = new List<X509Certificate>();
        public List<X509Certificate> ListX509
        {
            get { return _x509List; }
            set
            {
                if (_x509List != value)
                {
                    _x509List = value;
                    OnPropertyChanged("ListX509");
                }
            }
        }
    }

    /// <summary>
    /// Per-client state: numeric IDs, session text, a communication context, certificate status,
    /// display strings, several DateInfo lists and file payloads.
    /// </summary>
    [Serializable]
    public class ClientInfo : ViewModelBase
    {
        /// <summary>
        /// ID and CertID have no initializer, so both start at 0.
        /// </summary>
        private int _id;
        public int ID
        {
            get { return _id; }
            set
            {
                if (_id != value)
                {
                    _id = value;
                    OnPropertyChanged("ID");
                }
            }
        }

        private int _certid;
        public int CertID
        {
            get { return _certid; }
            set
            {
                if (_certid != value)
                {
                    _certid = value;
                    OnPropertyChanged("CertID");
                }
            }
        }

        /// <summary>
        /// String setters compare by value, so assigning an equal string raises no event.
        /// </summary>
        private string _sessionID = String.Empty;
        public string SessionID
        {
            get { return _sessionID; }
            set
            {
                if (_sessionID != value)
                {
                    _sessionID = value;
                    OnPropertyChanged("SessionID");
                }
            }
        }

        /// <summary>
        /// NonSerialized keeps the InstanceContext out of formatter-based serialization; a
        /// deserialized ClientInfo has this field null and needs a new context assigned before
        /// anything relies on it.
        /// </summary>
        [NonSerialized]
        private InstanceContext _instanceContext = null;
        public InstanceContext InstanceContext
        {
            get { return _instanceContext; }
            set
            {
                if (_instanceContext != value)
                {
                    _instanceContext = value;
                    OnPropertyChanged("InstanceContext");
                }
            }
        }

        /// <summary>
        /// Created eagerly, so Certificate is not null on a new ClientInfo, though its CertX509
        /// starts null and ValidOCSP false.
        /// </summary>
        private Certificate _certificate = new Certificate();
        public Certificate Certificate
        {
            get 
            { 
                return _certificate; 
            }
            set 
            {
                if (_certificate != value)
                {
                    _certificate = value;
                    OnPropertyChanged("Certificate");
                }
            }
        }
        
        private string _fio = String.Empty;
        public string Fio
        {
            get { return _fio; }
            set
            {
                if (_fio != value)
                {
                    _fio = value;
                    OnPropertyChanged("Fio");
                }
            }
        }

        private string _company = String.Empty;
        public string Company
        {
            get { return _company; }
            set
            {
                if (_company != value)
                {
                    _company = value;
                    OnPropertyChanged("Company");
                }
            }
        }

        /// <summary>
        /// Event, Log, Message, Sql and Error are five independent DateInfo lists, each empty at
        /// start; appending to one of them does not raise PropertyChanged.
        /// </summary>
        private List<DateInfo> _event = new List<DateInfo>();
        public List<DateInfo> Event
        {
            get { return _event; }
            set
            {
                if (_event != value)
                {
                    _event = value;
                    OnPropertyChanged("Event");
                }
            }
        }

        private List<DateInfo> _log = new List<DateInfo>();
        public List<DateInfo> Log
        {
            get { return _log; }
            set
            {
                if (_log != value)
                {
                    _log = value;
                    OnPropertyChanged("Log");
                }
            }
        }

        private List<DateInfo> _message = new List<DateInfo>();
        public List<DateInfo> Message
        {
            get { return _message; }
            set
            {
                if (_message != value)
                {
                    _message = value;
                    OnPropertyChanged("Message");
                }
            }
        }

        private List<DateInfo> _sql = new List<DateInfo>();
        public List<DateInfo> Sql
        {
            get { return _sql; }
            set
            {
                if (_sql != value)
                {
                    _sql = value;
                    OnPropertyChanged("Sql");
                }
            }
        }

        private List<DateInfo> _error = new List<DateInfo>();
        public List<DateInfo> Error
        {
            get { return _error; }
            set
            {
                if (_error != value)
                {
                    _error = value;
                    OnPropertyChanged("Error");
                }
            }
        }
        
        /// <summary>
        /// Byte arrays keyed by Guid: calling Add a second time with the same Guid throws, while
        /// the indexer overwrites the earlier payload.
        /// </summary>
        private Dictionary<Guid, Byte[]> _file = new Dictionary<Guid, byte[]>();
        public Dictionary<Guid, Byte[]> File
        {
            get { return _file; }
            set
            {
                if (_file != value)
                {
                    _file = value;
                    OnPropertyChanged("File");
                }
            }
        }
    }

    /// <summary>
    /// Holds a framework certificate together with the outcome and time of an OCSP check.
    /// </summary>
    [Serializable]
    public class Certificate : ViewModelBase
    {
        private X509Certificate2 _certX509 = null;
        public X509Certificate2 CertX509
        {
            get { return _certX509; }
            set
            {
                if (_certX509 != value)
                {
                    _certX509 = value;
                    OnPropertyChanged("CertX509");
                }
            }
        }

        /// <summary>
        /// Set from the local clock when the object is constructed, so DateOCSP alone cannot show
        /// whether a check took place; ValidOCSP starts false.
        /// </summary>
        private DateTime _dateOCSP = DateTime.Now;
        public DateTime DateOCSP
        {
            get { return _dateOCSP; }
            set
            {
                if (_dateOCSP != value)
                {
                    _dateOCSP = value;
                    OnPropertyChanged("DateOCSP");
                }
            }
        }

        private bool _validOCSP = false;
        public bool ValidOCSP
        {
            get { return _validOCSP; }
            set
            {
                if (_validOCSP != value)
                {
                    _validOCSP = value;
                    OnPropertyChanged("ValidOCSP");
                }
            }
        }
    }

    /// <summary>
    /// Identifier record with a text ID, a numeric code, and issuer and scheme strings.
    /// </summary>
    [Serializable]
    public class IdInfo : ViewModelBase
    {
        private string _id = String.Empty;
        public string ID
        {
            get { return _id; }
            set
            {
                if (_id != value)
                {
                    _id = value;
                    OnPropertyChanged("ID");
                }
            }
        }

        /// <summary>
        /// Starts at -1, not 0, so a fresh IdInfo can be told apart from one that was assigned code
        /// 0.
        /// </summary>
        private int _codeID = -1;
        public int CodeID
        {
            get { return _codeID; }
            set 
            {
                if (_codeID != value)
                {
                    _codeID = value;
                    OnPropertyChanged("CodeID");
                }
            }
        }

        private string _issuer = String.Empty;
        public string Issuer
        {
            get { return _issuer; }
            set
            {
                if (_issuer != value)
                {
                    _issuer = value;
                    OnPropertyChanged("Issuer");
                }
            }
        }

        private string _schemeID = String.Empty;
        public string SchemeID
        {
            get { return _schemeID; }
            set
            {
                if (_schemeID != value)
                {
                    _schemeID = value;
                    OnPropertyChanged("SchemeID");
                }
            }
        }
    }

    /// <summary>
    /// Named issuer with a Guid and its list of IdInfo records.
    /// </summary>
    [Serializable]
    public class IssuerInfo : ViewModelBase
    {
        /// <summary>
        /// Each new instance gets its own random Guid at construction, so two new objects have
        /// different IDs until one is assigned explicitly.
        /// </summary>
        private Guid _id = Guid.NewGuid();
        public Guid ID
        {
            get { return _id; }
            set
            {
                if (_id != value)
                {
                    _id = value;
                    OnPropertyChanged("ID");
                }
            }
        }

        private string _name = String.Empty;
        public string Name
        {
            get { return _name; }
            set
            {
                if (_name != value)
                {
                    _name = value;
                    OnPropertyChanged("Name");
                }
            }
        }

        private List<IdInfo> _listID = new List<IdInfo>();
        public List<IdInfo> ListID
        {
            get { return _listID; }
            set
            {
                if (_listID != value)
                {
                    _listID = value;
                    OnPropertyChanged("ListID");
                }
            }
        }
    }

    /// <summary>
    /// Phone text plus its identifier, both empty strings by default.
    /// </summary>
    [Serializable]
    public class PhoneInfo : ViewModelBase
    {
        private string _phone = String.Empty;
        public string Phone
        {
            get { return _phone; }
            set
            {
                if (_phone != value)
                {
                    _phone = value;
                    OnPropertyChanged("Phone");
                }
            }
        }

        private string _phoneID = String.Empty;
        public string PhoneID
        {
            get { return _phoneID; }
            set
            {
                if (_phoneID != value)
                {
                    _phoneID = value;
                    OnPropertyChanged("PhoneID");
                }
            }
        }
    }

    /// <summary>
    /// Registration details stored entirely as strings, including RegDate, so no date parsing or
    /// validation happens here.
    /// </summary>
    [Serializable]
    public class RegDataInfo : ViewModelBase
    {
        private string _regTypeID = String.Empty;
        public string RegTypeID
        {
            get { return _regTypeID; }
            set
            {
                if (_regTypeID != value)
                {
                    _regTypeID = value;
                    OnPropertyChanged("RegTypeID");
                }
            }
        }

        private string _regType = String.Empty;
        public string RegType
        {
            get { return _regType; }
            set
            {
                if (_regType != value)
                {
                    _regType = value;
                    OnPropertyChanged("RegType");
                }
            }
        }

        private string _regNumber = String.Empty;
        public string RegNumber
        {
            get { return _regNumber; }
            set
            {
                if (_regNumber != value)
                {
                    _regNumber = value;
                    OnPropertyChanged("RegNumber");
                }
            }
        }

        private string _regSeries = String.Empty;
        public string RegSeries
        {
            get { return _regSeries; }
            set
            {
                if (_regSeries != value)
                {
                    _regSeries = value;
                    OnPropertyChanged("RegSeries");
                }
            }
        }

        private string _regDate = String.Empty;
        public string RegDate
        {
            get { return _regDate; }
            set
            {
                if (_regDate != value)
                {
                    _regDate = value;
                    OnPropertyChanged("RegDate");
                }
            }
        }

        private string _regOrgan = String.Empty;
        public string RegOrgan
        {
            get { return _regOrgan; }
            set
            {
                if (_regOrgan != value)
                {
                    _regOrgan = value;
                    OnPropertyChanged("RegOrgan");
                }
            }
        }
    }

    /// <summary>
    /// Result container in which each key maps to one SqlAnswer; Error holds a response-level
    /// message separate from the per-answer Error fields.
    /// </summary>
    [Serializable]
    public class SqlResponse : ViewModelBase
    {
        /// <summary>
        /// Keys use the default string comparer, which is ordinal and case-sensitive, so "Id" and
        /// "ID" are different entries.
        /// </summary>
        private Dictionary<string, SqlAnswer> _response = new Dictionary<string, SqlAnswer>();
        public Dictionary<string, SqlAnswer> Response
        {
            get
            {
                return _response;
            }
            set
            {
                if (_response != value)
                {
                    _response = value;
                    OnPropertyChanged("Response");
                }
            }
        }

        private string _error = String.Empty;
        public string Error
        {
            get { return _error; }
            set
            {
                if (_error != value)
                {
                    _error = value;
                    OnPropertyChanged("Error");
                }
            }
        }
    }

    /// <summary>
    /// One answer: the parameters it belongs to, the returned tables and its own error text.
    /// </summary>
    [Serializable]
    public class SqlAnswer : ViewModelBase
    {
        private Dictionary<string, SqlParam> _param = new Dictionary<string, SqlParam>();
        public Dictionary<string, SqlParam> Param
        {
            get
            {
                return _param;
            }
            set
            {
                if (_param != value)
                {
                    _param = value;
                    OnPropertyChanged("Param");
                }
            }
        }

        /// <summary>
        /// A new empty DataSet is created per instance, so DataSet is non-null even when no table
        /// was filled; test Tables.Count rather than null.
        /// </summary>
        private DataSet _dataSet = new DataSet();
        public DataSet DataSet
        {
            get
            {
                return _dataSet;
            }
            set
            {
                if (_dataSet != value)
                {
                    _dataSet = value;
                    OnPropertyChanged("DataSet");
                }
            }
        }

        private string _error = String.Empty;
        public string Error
        {
            get
            {
                return _error;
            }
            set
            {
                if (_error != value)
                {
                    _error = value;
                    OnPropertyChanged("Error");
                }
            }
        }
    }

    /// <summary>
    /// Request side: each named entry carries a SqlParam, the same value type SqlAnswer.Param uses.
    /// </summary>
    [Serializable]
    public class SqlRequest : ViewModelBase
    {
        private Dictionary<string, SqlParam> _request = new Dictionary<string, SqlParam>();
        public Dictionary<string, SqlParam> Request
        {
            get
            {
                return _request;
            }
            set
            {
                if (_request != value)
                {
                    _request = value;
                    OnPropertyChanged("Request");
                }
            }
        }
    }

    /// <summary>
    /// Pairs a codeSql value with a name-to-object map of parameters.
    /// </summary>
    [Serializable]
    public class SqlParam : ViewModelBase
    {
        /// <summary>
        /// There is no initializer, so Type holds the default value of codeSql until it is set.
        /// </summary>
        private codeSql _type;
        public codeSql Type
        {
            get
            {
                return _type;
            }
            set
            {
                if (_type != value)
                {
                    _type = value;
                    OnPropertyChanged("Type");
                }
            }
        }

        /// <summary>
        /// Values are typed as object, so readers must cast each one to its runtime type; null is
        /// accepted as a value.
        /// </summary>
        private Dictionary<string, Object> _parameter = new Dictionary<string,object>();
        public Dictionary<string, Object> Parameter
        {
            get
            {
                return _parameter;
            }
            set
            {
                if (_parameter != value)
                {
                    _parameter = value;
                    OnPropertyChanged("Parameter");
                }
            }
        }
    }
    
}
