/*
 * Inclusive C14N transform that, before canonicalizing a standalone SignedInfo, copies namespace
 * declarations from the matching SignedInfo's ancestors in a shared document, so that the output
 * matches canonicalizing it in place. The static document must be assigned before the transform
 * runs, and it stays shared by all instances until it is reassigned.
 */
using System.Xml;
using System.Security.Cryptography.Xml;

namespace Valdeto.Mig.Utilites
{
    public class MyXmlDsigC14NTransform : XmlDsigC14NTransform
    {
        private static XmlDocument _document;
        public static XmlDocument document
        {
            set 
            { 
                _document = value; 
            }
        }
        
        public MyXmlDsigC14NTransform()
            : base()
        {
        }

        public override void LoadInput(object obj)
        {
            int i;
            bool isXmlns = true;
            // The input must be an XmlDocument; any other input type fails this cast.
            XmlElement element = ((XmlDocument)obj).DocumentElement;  
            //  Если трансфомация идет для <SignedInfo>, то дополняем ее всеми Namespace примененными к файлу-родителю
            if (element.Name.Contains("SignedInfo") && _document != null)
            {
                //  Получаем значение дайджеста для обраабатываемого <SignedInfo>
                string elementDigest = element.GetElementsByTagName("DigestValue", element.NamespaceURI)[0].InnerText;

                //  Выделяем из документа все элементы с таким же именем
                XmlNodeList nodeList;
                nodeList = _document.GetElementsByTagName(element.Name);

                // Picks the SignedInfo in the shared document whose first DigestValue equals the
                // input's. If none matches, i ends at Count, nodeList[i] is null and nothing is
                // copied.
                for (i = 0; i < nodeList.Count; i++)
                {
                    // Сравниваем дайджесты, для выбора нужного <SignedInfo>
                    string nodeDigest = ((XmlElement)nodeList[i]).GetElementsByTagName("DigestValue", ((XmlElement)nodeList[i]).NamespaceURI)[0].InnerText;
                    if (elementDigest == nodeDigest)
                        break;
                }

                // Walks outward from the match, nearest ancestor first, so HasAttribute keeps the
                // nearest declaration of each prefix and isXmlns keeps only the nearest default
                // namespace. The document node's null Attributes is skipped.
                for (XmlNode node = nodeList[i]; node != null && node.ParentNode != null; node = node.ParentNode)
                {
                    XmlAttributeCollection attributes = node.ParentNode.Attributes;
                    if (attributes != null)
                    {
                        for (i = 0; i < attributes.Count; i++)
                        {
                            XmlAttribute attribute = attributes[i];
                            if (attribute.Prefix == "xmlns" && !element.HasAttribute(attribute.Name))
                            {
                                element.SetAttribute(attribute.Name, attribute.Value);
                            }
                            else if (attribute.Name == "xmlns")
                            {
                                if (isXmlns && !element.HasAttribute(attribute.Name))
                                {
                                    element.SetAttribute(attribute.Name, attribute.Value);
                                    isXmlns = false;
                                }
                            }
                        }
                    }
                }
            }

            base.LoadInput(obj);
        }
    }
}
