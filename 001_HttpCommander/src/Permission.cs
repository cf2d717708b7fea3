using Newtonsoft.Json;

namespace HttpCommander
{
    [JsonObject(MemberSerialization.OptIn)]
    public class Permission
    {
        [JsonProperty("identityName")]
        public string IdentityName;

        [JsonProperty("create")]
        public bool Create = true;

        [JsonProperty("del")]
        public bool Delete = true;

        [JsonProperty("rename")]
        public bool Rename = true;

        [JsonProperty("upload")]
        public bool Upload = true;

        [JsonProperty("download")]
        public bool Download = true;

        [JsonProperty("zipDownload")]
        public bool ZipDownload = true;

        [JsonProperty("zip")]
        public bool Zip = true;

        [JsonProperty("unzip")]
        public bool Unzip = true;

        [JsonProperty("cut")]
        public bool Cut = true;

        [JsonProperty("copy")]
        public bool Copy = true;

        [JsonProperty("listFiles")]
        public bool ListFiles = true;

        [JsonProperty("listFolders")]
        public bool ListFolders = true;

        [JsonProperty("modify")]
        public bool Modify = true;

        [JsonProperty("listRestriction")]
        public FileTypeRestriction ListRestriction = new FileTypeRestriction();

        [JsonProperty("createRestriction")]
        public FileTypeRestriction CreateRestriction = new FileTypeRestriction();

        [JsonProperty("customField")]
        public string customField = "";

        public Permission()
        {

        }

        public Permission(string UserOrGroupName)
        {
            this.IdentityName = UserOrGroupName;
        }
    }
}
