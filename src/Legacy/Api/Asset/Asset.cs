/*
 * Defines the JSON shape of an asset and its conversion to the provider-neutral asset model. The
 * Id becomes its decimal string, which the provider's methods parse back with int.Parse. Width and
 * height come from file properties matched by name case-insensitively and parsed as integers. A
 * missing property or a non-numeric value gives 0, as a missing file size does. The description is
 * the English information-field value, or null if absent. Name, filename and thumbnail URL pass
 * through as received and may be null.
 */
using System.Text.Json.Serialization;
using AdaptiveImages.Providers;

#pragma warning disable S3925

namespace AdaptiveImages.Celum.Legacy.Api.Asset
{
    internal class Asset
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("fileInformation")]
        public FileInformation FileInformation { get; set; }

        [JsonPropertyName("fileProperties")]
        public FileProperty[] FileProperties { get; set; }

        [JsonPropertyName("previewInformation")]
        public PreviewInformation Thumbnail { get; set; }

        [JsonPropertyName("versionInformation")]
        public VersionInformation Version { get; set; }

        [JsonPropertyName("informationFieldValues")]
        public InformationFieldValues InformationFieldValues { get; set; }

        public IImageProviderAsset ToImageProviderAsset(IImageProvider provider)
        {
            int? GetIntFileProperty(string name) => int.TryParse(FileProperties?.FirstOrDefault(x => x.Name?.Equals(name, StringComparison.InvariantCultureIgnoreCase) ?? false)?.Value, out int value) ? value : null;

            return new ImageProviderAsset
                {
                    Id = this.Id.ToString(),
                    Provider = provider.Name,
                    Name = this.Name,
                    Filename = this.FileInformation?.Filename,
                    Filesize = this.FileInformation?.Filesize ?? 0L,
                    Thumbnail = this.Thumbnail?.Url,
                    Width = GetIntFileProperty("width") ?? 0,
                    Height = GetIntFileProperty("height") ?? 0,
                    Description = this.InformationFieldValues?.Description.GetDescription(),
                };
        }
    }
}
