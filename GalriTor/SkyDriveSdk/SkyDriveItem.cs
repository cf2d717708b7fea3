using System;
using Newtonsoft.Json;

namespace GalriTor.SkyDriveSdk
{
  /// <summary>
  /// Represents all SkyDrive entities.
  /// </summary>
  [JsonObject]
  public sealed class SkyDriveItem
  {
    /// <summary>
    /// An ID for the file that is unique among all file types across all users. 
    /// You use this ID when creating optimized URLs targeting data related to this file. 
    /// The ID is the same across every instance of an item.
    /// </summary>
    [JsonProperty("id")]
    public string Id { get; set; }

    /// <summary>
    /// 	The owner of the item. Contains the id and name properties for the owner.
    /// </summary>
    [JsonProperty("from")]
    public SkyDriveFrom From { get; set; }

    /// <summary>
    /// The item name.
    /// </summary>
    [JsonProperty("name")]
    public string Name { get; set; }

    /// <summary>
    /// 	A text field with information about the item. For photos, this field contains the photo caption.
    /// </summary>
    [JsonProperty("description")]
    public string Description { get; set; }

    /// <summary>
    /// The ID of the folder where this item is stored. 
    /// If the item is a folder, this will be the ID of the parent folder. 
    /// If the item is the root folder, this will be an empty string.
    /// </summary>
    [JsonProperty("parent_id")]
    public string ParentId { get; set; }

    /// <summary>
    /// 	The size of the item in bytes.
    /// </summary>
    [JsonProperty("size")]
    public long Size { get; set; }

    /// <summary>
    /// 	The number of child objects accessible by a folder.
    /// </summary>
    [JsonProperty("count")]
    public int Count { get; set; }

    /// <summary>
    /// A direct link to an image source. This field is available only for albums in photo objects. 
    /// If the album happens to contain a photo, the complete source is returned. 
    /// If the album doesn't contain a photo, this field refers back to the standard connection files resource to return a URL that can be used with a standard GET requests to retrieve the photo.
    /// </summary>
    [JsonProperty("source")]
    public string Source { get; set; }

    /// <summary>
    /// The location to use when uploading new files (for example, PUT requests to /me/skydrive/files/filename). This field is available only for folder objects.
    /// </summary>
    [JsonProperty("upload_location")]
    public string UploadLocation { get; set; }

    /// <summary>
    /// 	The number of comments on the object. This field is included for all folder objects and photo objects. For other object types, it is present only if it is greater than 0.
    /// </summary>
    [JsonProperty("comments_count")]
    public int CommentsCount { get; set; }

    /// <summary>
    /// 	Whether the comments collection is available for the object. This field is included for all folder objects and photo objects. For other object types, it is present only if it is true.
    /// </summary>
    [JsonProperty("comments_enabled")]
    public bool CommentsEnabled { get; set; }

    /// <summary>
    /// Indicates whether the object may be embedded in an HTML <code>&lt;iframe&gt;</code>. 
    /// This field is included in every object's metadata. If true, all of the embed_* links in the object's links may be used.
    /// </summary>
    [JsonProperty("is_embeddable")]
    public bool IsEmbeddable { get; set; }

    /// <summary>
    /// A URL that you can provide to users to view this item on SkyDrive. This link redirects to a web application.
    /// </summary>
    [JsonProperty("link")]
    public string Link { get; set; }

    /// <summary>
    /// The type of item; useful when a request returns multiple types. 
    /// <para>Possible values are:</para>
    ///  - file
    ///  - folder
    ///  - album
    ///  - photo
    ///  - video
    ///  - audio
    /// </summary>
    [JsonProperty("type")]
    public string ItemType { get; set; }

    /// <summary>
    /// Sharing setting on the object. A valid object contains an access element, which may be: 
    /// <para>Everyone - The object is public and shared with everyone.</para>
    /// <para>null - The object is private.</para>
    /// </summary>
    [JsonProperty("shared_with")]
    public SkyDriveWith SharedWith { get; set; }

    /// <summary>
    /// 	Time when this object was created. Formatted as an ISO 8601 datetime in the coordinated universal time (UTC) format, such as 2012-01-02T12:39:01+0000.
    /// </summary>
    [JsonProperty("created_time")]
    public string CreatedTime { get; set; }

    /// <summary>
    /// Time when this object was last modified (for example, the photo's caption or album name was changed). The format is the same as created_time.
    /// </summary>
    [JsonProperty("updated_time")]
    public string UpdateTime { get; set; }

    /// <summary>
    /// True if item is folder or album, false for any other types
    /// </summary>
    [JsonIgnore]
    public bool IsFolder {
        // The comparison is ordinal and ignores case, so "Folder" and "ALBUM" also match. A null
        // or missing type yields false rather than throwing, so an item with no "type" counts as a
        // non-folder. Albums are grouped with folders, so both can hold children. Every other
        // type, such as file, photo, video or audio, is a leaf.
        get { return "folder".Equals(ItemType, StringComparison.OrdinalIgnoreCase) ||
                     "album".Equals(ItemType, StringComparison.OrdinalIgnoreCase); }
    }

    /// <summary>
    /// Json.NET uses this parameterless constructor when it creates items, so the Count sentinel
    /// below applies to every deserialized item.
    /// </summary>
    public SkyDriveItem() {
        // Json.NET leaves properties that are absent from the JSON at their constructor value.
        // When "count" is not sent (for example for plain files), Count stays -1, which tells "no
        // count returned" apart from a folder that really has 0 children. Code that sums or loops
        // over Count must check for -1 first.
        this.Count = -1;
    }
  }
}
