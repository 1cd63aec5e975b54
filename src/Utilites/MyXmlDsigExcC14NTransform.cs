/*
 * Exclusive C14N transform that strips an xml:id attribute from a SignedInfo root before the base
 * class canonicalizes it, so that attribute never enters the signed bytes.
 */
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
            XmlElement element = ((XmlDocument)obj).DocumentElement;           
            if (element.LocalName == "SignedInfo")
            {
                element.RemoveAttribute("xml:id");
            }

            base.LoadInput(obj);
        }
    }
}
