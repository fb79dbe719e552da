/*
 * JSON shapes for the product records in the included part of a shelf response. Included carries a
 * type and id, a BookProduct with descriptive fields, images, identifiers and DRM limits, and a
 * relationship to product details. Small type/id classes wrap each relationship reference in a
 * data envelope, and Meta with Pagination gives page, page count and item count.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace AlvoVex.Models.NetworkModels
{
    public class Drm
    {
        /// <summary>
        /// Every DRM value is nullable, so a field missing or null in the JSON reads as null rather
        /// than zero.
        /// </summary>
        [JsonProperty("print_allowance_percent")]
        public double? PrintAllowancePercent { get; set; }

        /// <summary>
        /// Range values are kept as raw strings and are not parsed here.
        /// </summary>
        [JsonProperty("print_allowance_range")]
        public string PrintAllowanceRange { get; set; }

        [JsonProperty("offline_percent")]
        public double? OfflinePercent { get; set; }

        [JsonProperty("offline_range")]
        public string OfflineRange { get; set; }

        [JsonProperty("sample_percentage")]
        public double? SamplePercentage { get; set; }

        [JsonProperty("sample_page_end")]
        public long? SamplePageEnd { get; set; }

        [JsonProperty("copy_percentage")]
        public double? CopyPercentage { get; set; }
    }

    public class Identifiers
    {
        /// <summary>
        /// This JSON name is upper case, unlike the lower-case isbn13 key on BookProduct.
        /// </summary>
        [JsonProperty("ISBN13")]
        public string ISBN13 { get; set; }

        [JsonProperty("ISBN10")]
        public string ISBN10 { get; set; }
    }

    public class BookProduct
    {
        [JsonProperty("drm")]
        public Drm Drm { get; set; }

        [JsonProperty("language")]
        public string Language { get; set; }

        [JsonProperty("author")]
        public string Author { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("subtitle")]
        public string Subtitle { get; set; }

        /// <summary>
        /// The ISBN-style fields on BookProduct are typed object, so numbers, strings or null all
        /// deserialize; callers must check the runtime type.
        /// </summary>
        [JsonProperty("eisbn13")]
        public object Eisbn13 { get; set; }

        [JsonProperty("isbn13")]
        public object Isbn13 { get; set; }

        [JsonProperty("eisbn10")]
        public object Eisbn10 { get; set; }

        [JsonProperty("isbn10")]
        public object Isbn10 { get; set; }

        /// <summary>
        /// Cover and thumbnail images each come in two keys, the plain one and a default_ one, held
        /// as separate strings.
        /// </summary>
        [JsonProperty("cover_image")]
        public string CoverImage { get; set; }

        [JsonProperty("thumbnail_image")]
        public string ThumbnailImage { get; set; }

        [JsonProperty("default_cover_image")]
        public string DefaultCoverImage { get; set; }

        [JsonProperty("default_thumbnail_image")]
        public string DefaultThumbnailImage { get; set; }

        [JsonProperty("book_type")]
        public string BookType { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        /// <summary>
        /// Nullable, so a product without a product id reads as null.
        /// </summary>
        [JsonProperty("product_id")]
        public long? ProductId { get; set; }

        /// <summary>
        /// Identifiers hold string ISBN values, separate from the object-typed ISBN fields above.
        /// </summary>
        [JsonProperty("identifiers")]
        public Identifiers Identifiers { get; set; }
    }

    /// <summary>
    /// The data types below share the same shape but are kept as separate types, one per
    /// relationship.
    /// </summary>
    public class CatalogItemData
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }
    }

    public class CatalogItem
    {
        [JsonProperty("data")]
        public CatalogItemData Data { get; set; }
    }

    public class ClassroomData
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }
    }

    public class Classroom
    {
        [JsonProperty("data")]
        public ClassroomData Data { get; set; }
    }

    public class InternalInfoData
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }
    }

    public class InternalInfo
    {
        [JsonProperty("data")]
        public InternalInfoData Data { get; set; }
    }

    public class ProductFiles
    {
        /// <summary>
        /// Elements are typed object, so Json.NET keeps each one as a JSON token instead of a typed
        /// model.
        /// </summary>
        [JsonProperty("data")]
        public List<object> Data { get; set; }
    }

    public class LowestOfferingData
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }
    }

    public class LowestOffering
    {
        [JsonProperty("data")]
        public LowestOfferingData Data { get; set; }
    }

    public class ProductDetailsData
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }
    }

    public class ProductDetails
    {
        [JsonProperty("data")]
        public ProductDetailsData Data { get; set; }
    }

    public class ProductRelationships
    {
        /// <summary>
        /// Only product_details is read from the relationships object.
        /// </summary>
        [JsonProperty("product_details")]
        public ProductDetails ProductDetails { get; set; }
    }

    public class Included
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>
        /// The JSON attributes object fills the property named Product.
        /// </summary>
        [JsonProperty("attributes")]
        public BookProduct Product { get; set; }

        [JsonProperty("relationships")]
        public ProductRelationships Relationships { get; set; }
    }

    /// <summary>
    /// Non-nullable ints, so a missing page, pages or count reads as zero.
    /// </summary>
    public class Pagination
    {
        [JsonProperty("page")]
        public int Page { get; set; }

        [JsonProperty("pages")]
        public int Pages { get; set; }

        [JsonProperty("count")]
        public int Count { get; set; }
    }

    public class Meta
    {
        [JsonProperty("pagination")]
        public Pagination Pagination { get; set; }
    }
}
