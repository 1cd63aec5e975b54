using System.Xml;
using System.Security.Cryptography.Xml;

namespace Valdeto.Mig.Utilites
{
    public class MyXmlDsigExcC14NTransform : XmlDsigExcC14NTransform
    {
        public MyXmlDsigExcC14NTransform()
            : base()
        {
        }

        public override void LoadInput(object obj)
        {
            XmlElement elementName = ((XmlDocument)obj).DocumentElement;           
            if (elementName.LocalName == "SignedInfo")
            {
                elementName.RemoveAttribute("xml:id");
            }

            base.LoadInput(obj);
        }
    }
}
