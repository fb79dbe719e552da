/*
 * JSON shapes for a paged shelf-assets response laid out as data, included, links and meta. Each
 * AssetData has a type and id, attributes with an optional expiration date, org id and product
 * launch ids, and a relationship naming a product by type and id. The included array deserializes
 * into Included records, and Meta carries pagination.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace AlvoVex.Models.NetworkModels
{
    public class ShelfAssetsModel
    {
        [JsonProperty("links")]
        public Links Links { get; set; }

        /// <summary>
        /// The JSON names differ from the property names: data fills Assets and included fills
        /// Products.
        /// </summary>
        [JsonProperty("data")]
        public List<AssetData> Assets { get; set; }

        [JsonProperty("included")]
        public List<Included> Products { get; set; }

        [JsonProperty("meta")]
        public Meta Meta { get; set; }
    }

    public class Links
    {
        [JsonProperty("first")]
        public string First { get; set; }

        [JsonProperty("last")]
        public string Last { get; set; }

        /// <summary>
        /// Typed as object, so any JSON value here, including null, deserializes without a fixed
        /// shape.
        /// </summary>
        [JsonProperty("next")]
        public object Next { get; set; }

        [JsonProperty("prev")]
        public object Prev { get; set; }
    }

    public class ProductLaunchIds
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }
    }

    public class Asset
    {
        /// <summary>
        /// Nullable, so an asset without an expiration date reads as null.
        /// </summary>
        [JsonProperty("expiration_date")]
        public DateTime? ExpirationDate { get; set; }

        /// <summary>
        /// Nullable, so a missing org id reads as null rather than zero.
        /// </summary>
        [JsonProperty("org_id")]
        public long? OrgId { get; set; }

        [JsonProperty("product_launch_ids")]
        public ProductLaunchIds ProductLaunchIds { get; set; }
    }

    public class ProductData
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }
    }

    public class Product
    {
        [JsonProperty("data")]
        public ProductData Data { get; set; }
    }

    public class Collection
    {
        [JsonProperty("data")]
        public object Data { get; set; }
    }

    public class CourseSection
    {
        [JsonProperty("data")]
        public object Data { get; set; }
    }

    public class UserData
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }
    }

    public class User
    {
        [JsonProperty("data")]
        public UserData Data { get; set; }
    }

    public class Relationships
    {
        /// <summary>
        /// Only the product relationship is read from the relationships object; other keys there
        /// are not bound.
        /// </summary>
        [JsonProperty("product")]
        public Product Product { get; set; }
    }

    public class AssetData
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>
        /// The JSON attributes object fills the property named Asset.
        /// </summary>
        [JsonProperty("attributes")]
        public Asset Asset { get; set; }

        [JsonProperty("relationships")]
        public Relationships Relationships { get; set; }
    }
}
