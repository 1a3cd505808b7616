/*
 * Tests the Serialization helper directly. A list of products must serialize under an
 * ArrayOfProductInfo root that keeps each product's nested fields, one product must come back from
 * XMLSerialize and XMLDeserialize with every field unchanged, and XMLDeserialize must return null
 * for malformed XML or a DTD.
 */
using System.Collections.Generic;
using Selretec.Validator;
using Selretec.Validator.Helper;
using Xunit;

namespace Selretec.Validator.Tests
{
    public class SerializationTests
    {
        /// <summary>
        /// Names derive from the argument: Product("First") gives ProductName "FirstPart", which
        /// the list test looks for.
        /// </summary>
        private static ProductInfo Product(string name)
        {
            return new ProductInfo
            {
                ProjectName = name,
                ProjectVersion = "1.2.3",
                Components = new List<ComponentInfo>
                {
                    new ComponentInfo { ComponentTypeID = 2, ProductName = name + "Part", ProductVersion = "4.5", ProductKey = "S0VZ" }
                }
            };
        }

        [Fact]
        public void ListOfProductsSerializesEveryProduct()
        {
            string xml = Serialization.XMLSerialize(new List<ProductInfo> { Product("First"), Product("Second") }).ToString();

            Assert.Contains("<ArrayOfProductInfo", xml);
            Assert.Contains("<ProjectName>First</ProjectName>", xml);
            Assert.Contains("<ProductName>FirstPart</ProductName>", xml);
            Assert.Contains("<ProjectName>Second</ProjectName>", xml);
            Assert.Contains("<ProductName>SecondPart</ProductName>", xml);
        }

        [Fact]
        public void ProductComesBackWholeThroughXml()
        {
            // Each field is compared below, so any field lost on either side fails the test.
            ProductInfo back = Serialization.XMLDeserialize(Serialization.XMLSerialize(Product("Host")).ToString());

            Assert.Equal("Host", back.ProjectName);
            Assert.Equal("1.2.3", back.ProjectVersion);
            ComponentInfo component = Assert.Single(back.Components);
            Assert.Equal(2, component.ComponentTypeID);
            Assert.Equal("HostPart", component.ProductName);
            Assert.Equal("4.5", component.ProductVersion);
            Assert.Equal("S0VZ", component.ProductKey);
        }

        [Fact]
        public void DeserializeRefusesMalformedXmlAndDtds()
        {
            // The closing tag does not match ProjectName, and the expected result is null rather
            // than an exception.
            Assert.Null(Serialization.XMLDeserialize("<ProductInfo><ProjectName>Host</ProductInfo>"));
            // This document is well formed, so null here comes from the DOCTYPE and its entity
            // alone.
            Assert.Null(Serialization.XMLDeserialize(
                "<!DOCTYPE ProductInfo [<!ENTITY n \"Host\">]><ProductInfo><ProjectName>Host</ProjectName></ProductInfo>"));
        }
    }
}
