/*
 * Declares a catalogue of Windows Portable Devices keys as static fields of the interop struct
 * _tagpropertykey, which pairs a GUID fmtid with a uint pid, grouped by name prefix into resource,
 * object, media, contact, storage, device, event, command and option families. None of the fields
 * has an initializer, so each holds default(_tagpropertykey) until some code assigns it, and one
 * shared value per field serves the whole process. Reading a field yields an independent copy of
 * the pair, while assigning to a field or to one of its members changes what every later reader
 * sees. Because the class is internal, only code in this assembly, or one it grants access to, can
 * reach the fields.
 */
namespace Dorleren.Cartography.DeviceInteraction
{
    using PortableDeviceApiLib;
    internal partial class PortableDevicePropKeys
    {
        /// <summary>
        /// Every field here is a mutable static struct rather than readonly, so a statement such as
        /// PortableDevicePropKeys.RESOURCE_DEFAULT.pid = 2 compiles and changes the key for all
        /// code in the process. Copying a field into a local first keeps any such edit private to
        /// the caller.
        /// </summary>
        public static _tagpropertykey RESOURCE_DEFAULT;

        /// <summary>
        /// Resource, property, command and option keys all share this one struct type, so the
        /// compiler cannot catch a resource key passed where a property key is expected; only the
        /// device's reply shows the mix-up.
        /// </summary>
        public static _tagpropertykey RESOURCE_CONTACT_PHOTO;

        public static _tagpropertykey RESOURCE_THUMBNAIL;

        /// <summary>
        /// Where an interop method takes a key by ref, passing the static field itself gives the
        /// callee write access to the shared value, while passing a local copy limits any write to
        /// that copy.
        /// </summary>
        public static _tagpropertykey RESOURCE_ICON;

        public static _tagpropertykey RESOURCE_AUDIO_CLIP;

        public static _tagpropertykey RESOURCE_ALBUM_ART;

        public static _tagpropertykey RESOURCE_GENERIC;

        public static _tagpropertykey RESOURCE_VIDEO_CLIP;

        public static _tagpropertykey RESOURCE_BRANDING_ART;

        /// <summary>
        /// Declaration order carries no meaning here. With no initializers there is no field
        /// initialization sequence to keep, so fields can be regrouped or moved without changing
        /// behavior.
        /// </summary>
        public static _tagpropertykey PROPERTY_NULL;

        /// <summary>
        /// A key is identified by both halves together: two keys may share an fmtid and differ only
        /// in pid. Code comparing keys must therefore compare fmtid and pid, which is what the
        /// struct's default value equality does, field by field.
        /// </summary>
        public static _tagpropertykey OBJECT_ID;

        public static _tagpropertykey OBJECT_PARENT_ID;

        public static _tagpropertykey OBJECT_NAME;

        /// <summary>
        /// WPD object IDs can differ from one session to the next, while persistent unique IDs are
        /// meant to stay stable. An identifier that must survive reconnecting should be stored in
        /// the persistent form and mapped back to a current object ID when needed.
        /// </summary>
        public static _tagpropertykey OBJECT_PERSISTENT_UNIQUE_ID;

        public static _tagpropertykey OBJECT_FORMAT;

        public static _tagpropertykey OBJECT_CONTENT_TYPE;

        /// <summary>
        /// Nothing in these declarations ties a name to a value or keeps two fields distinct. If
        /// two fields are assigned the same fmtid and pid, a lookup under either one reaches the
        /// same device value.
        /// </summary>
        public static _tagpropertykey OBJECT_ISHIDDEN;

        public static _tagpropertykey OBJECT_ISSYSTEM;

        /// <summary>
        /// Byte counts for large objects quickly pass uint.MaxValue (4,294,967,295). A
        /// 5,000,000,000-byte file already exceeds it, so sizes read under a key like this one need
        /// a 64-bit read.
        /// </summary>
        public static _tagpropertykey OBJECT_SIZE;

        public static _tagpropertykey OBJECT_ORIGINAL_FILE_NAME;

        public static _tagpropertykey OBJECT_NON_CONSUMABLE;

        public static _tagpropertykey OBJECT_REFERENCES;

        public static _tagpropertykey OBJECT_KEYWORDS;

        public static _tagpropertykey OBJECT_SYNC_ID;

        public static _tagpropertykey OBJECT_IS_DRM_PROTECTED;

        public static _tagpropertykey OBJECT_DATE_CREATED;

        public static _tagpropertykey OBJECT_DATE_MODIFIED;

        public static _tagpropertykey OBJECT_DATE_AUTHORED;

        public static _tagpropertykey OBJECT_BACK_REFERENCES;

        public static _tagpropertykey OBJECT_CONTAINER_FUNCTIONAL_OBJECT_ID;

        public static _tagpropertykey OBJECT_GENERATE_THUMBNAIL_FROM_RESOURCE;

        public static _tagpropertykey OBJECT_HINT_LOCATION_DISPLAY_NAME;

        public static _tagpropertykey OBJECT_CAN_DELETE;

        public static _tagpropertykey FUNCTIONAL_OBJECT_CATEGORY;

        public static _tagpropertykey FOLDER_CONTENT_TYPES_ALLOWED;

        /// <summary>
        /// The IMAGE_ group and the STILL_IMAGE_ group further down share suffixes such as FNUMBER
        /// and EXPOSURE_TIME, yet they are separate fields with their own values. Code must pick
        /// the one that matches the key set it was given.
        /// </summary>
        public static _tagpropertykey IMAGE_BITDEPTH;

        public static _tagpropertykey IMAGE_CROPPED_STATUS;

        public static _tagpropertykey IMAGE_COLOR_CORRECTED_STATUS;

        public static _tagpropertykey IMAGE_FNUMBER;

        public static _tagpropertykey IMAGE_EXPOSURE_TIME;

        public static _tagpropertykey IMAGE_EXPOSURE_INDEX;

        /// <summary>
        /// Bitrate-like names appear three times, as MEDIA_TOTAL_BITRATE, AUDIO_BITRATE and
        /// VIDEO_BITRATE. Each is its own field, and nothing here derives one from another.
        /// </summary>
        public static _tagpropertykey MEDIA_TOTAL_BITRATE;

        public static _tagpropertykey MEDIA_BITRATE_TYPE;

        public static _tagpropertykey MEDIA_COPYRIGHT;

        public static _tagpropertykey MEDIA_SUBSCRIPTION_CONTENT_ID;

        public static _tagpropertykey MEDIA_USE_COUNT;

        public static _tagpropertykey MEDIA_SKIP_COUNT;

        public static _tagpropertykey MEDIA_LAST_ACCESSED_TIME;

        public static _tagpropertykey MEDIA_PARENTAL_RATING;

        public static _tagpropertykey MEDIA_META_GENRE;

        public static _tagpropertykey MEDIA_COMPOSER;

        public static _tagpropertykey MEDIA_EFFECTIVE_RATING;

        public static _tagpropertykey MEDIA_SUB_TITLE;

        public static _tagpropertykey MEDIA_RELEASE_DATE;

        public static _tagpropertykey MEDIA_SAMPLE_RATE;

        public static _tagpropertykey MEDIA_STAR_RATING;

        public static _tagpropertykey MEDIA_USER_EFFECTIVE_RATING;

        public static _tagpropertykey MEDIA_TITLE;

        public static _tagpropertykey MEDIA_DURATION;

        public static _tagpropertykey MEDIA_BUY_NOW;

        public static _tagpropertykey MEDIA_ENCODING_PROFILE;

        public static _tagpropertykey MEDIA_WIDTH;

        public static _tagpropertykey MEDIA_HEIGHT;

        public static _tagpropertykey MEDIA_ARTIST;

        public static _tagpropertykey MEDIA_ALBUM_ARTIST;

        public static _tagpropertykey MEDIA_OWNER;

        public static _tagpropertykey MEDIA_MANAGING_EDITOR;

        public static _tagpropertykey MEDIA_WEBMASTER;

        public static _tagpropertykey MEDIA_SOURCE_URL;

        public static _tagpropertykey MEDIA_DESTINATION_URL;

        public static _tagpropertykey MEDIA_DESCRIPTION;

        /// <summary>
        /// MEDIA_GENRE and MEDIA_META_GENRE are two fields, so code that reads one does not see a
        /// value the device stores only under the other.
        /// </summary>
        public static _tagpropertykey MEDIA_GENRE;

        public static _tagpropertykey MEDIA_TIME_BOOKMARK;

        public static _tagpropertykey MEDIA_OBJECT_BOOKMARK;

        public static _tagpropertykey MEDIA_LAST_BUILD_DATE;

        public static _tagpropertykey MEDIA_BYTE_BOOKMARK;

        public static _tagpropertykey MEDIA_TIME_TO_LIVE;

        public static _tagpropertykey MEDIA_GUID;

        public static _tagpropertykey MEDIA_SUB_DESCRIPTION;

        /// <summary>
        /// Static fields cannot be indexed. Code that handles, for example, all seven personal
        /// postal address parts must name each field explicitly, and adding a part means adding a
        /// field and updating every such list.
        /// </summary>
        public static _tagpropertykey CONTACT_DISPLAY_NAME;

        public static _tagpropertykey CONTACT_FIRST_NAME;

        public static _tagpropertykey CONTACT_MIDDLE_NAMES;

        public static _tagpropertykey CONTACT_LAST_NAME;

        public static _tagpropertykey CONTACT_PREFIX;

        public static _tagpropertykey CONTACT_SUFFIX;

        public static _tagpropertykey CONTACT_PHONETIC_FIRST_NAME;

        public static _tagpropertykey CONTACT_PHONETIC_LAST_NAME;

        public static _tagpropertykey CONTACT_PERSONAL_FULL_POSTAL_ADDRESS;

        public static _tagpropertykey CONTACT_PERSONAL_POSTAL_ADDRESS_LINE1;

        public static _tagpropertykey CONTACT_PERSONAL_POSTAL_ADDRESS_LINE2;

        public static _tagpropertykey CONTACT_PERSONAL_POSTAL_ADDRESS_CITY;

        public static _tagpropertykey CONTACT_PERSONAL_POSTAL_ADDRESS_REGION;

        public static _tagpropertykey CONTACT_PERSONAL_POSTAL_ADDRESS_POSTAL_CODE;

        public static _tagpropertykey CONTACT_PERSONAL_POSTAL_ADDRESS_COUNTRY;

        public static _tagpropertykey CONTACT_BUSINESS_FULL_POSTAL_ADDRESS;

        public static _tagpropertykey CONTACT_BUSINESS_POSTAL_ADDRESS_LINE1;

        public static _tagpropertykey CONTACT_BUSINESS_POSTAL_ADDRESS_LINE2;

        public static _tagpropertykey CONTACT_BUSINESS_POSTAL_ADDRESS_CITY;

        public static _tagpropertykey CONTACT_BUSINESS_POSTAL_ADDRESS_REGION;

        public static _tagpropertykey CONTACT_BUSINESS_POSTAL_ADDRESS_POSTAL_CODE;

        public static _tagpropertykey CONTACT_BUSINESS_POSTAL_ADDRESS_COUNTRY;

        public static _tagpropertykey CONTACT_OTHER_FULL_POSTAL_ADDRESS;

        public static _tagpropertykey CONTACT_OTHER_POSTAL_ADDRESS_LINE1;

        public static _tagpropertykey CONTACT_OTHER_POSTAL_ADDRESS_LINE2;

        public static _tagpropertykey CONTACT_OTHER_POSTAL_ADDRESS_CITY;

        public static _tagpropertykey CONTACT_OTHER_POSTAL_ADDRESS_REGION;

        public static _tagpropertykey CONTACT_OTHER_POSTAL_ADDRESS_POSTAL_CODE;

        public static _tagpropertykey CONTACT_OTHER_POSTAL_ADDRESS_POSTAL_COUNTRY;

        /// <summary>
        /// The e-mail, phone and messenger groups number their second and third entries with a 2 or
        /// 3 suffix rather than an array. A contact with three business numbers therefore has no
        /// slot here beyond BUSINESS_PHONE2 unless OTHER_PHONES is used.
        /// </summary>
        public static _tagpropertykey CONTACT_PRIMARY_EMAIL_ADDRESS;

        public static _tagpropertykey CONTACT_PERSONAL_EMAIL;

        public static _tagpropertykey CONTACT_PERSONAL_EMAIL2;

        public static _tagpropertykey CONTACT_BUSINESS_EMAIL;

        public static _tagpropertykey CONTACT_BUSINESS_EMAIL2;

        public static _tagpropertykey CONTACT_OTHER_EMAILS;

        public static _tagpropertykey CONTACT_PRIMARY_PHONE;

        public static _tagpropertykey CONTACT_PERSONAL_PHONE;

        public static _tagpropertykey CONTACT_PERSONAL_PHONE2;

        public static _tagpropertykey CONTACT_BUSINESS_PHONE;

        public static _tagpropertykey CONTACT_BUSINESS_PHONE2;

        public static _tagpropertykey CONTACT_MOBILE_PHONE;

        public static _tagpropertykey CONTACT_MOBILE_PHONE2;

        public static _tagpropertykey CONTACT_PERSONAL_FAX;

        public static _tagpropertykey CONTACT_BUSINESS_FAX;

        public static _tagpropertykey CONTACT_PAGER;

        public static _tagpropertykey CONTACT_OTHER_PHONES;

        public static _tagpropertykey CONTACT_PRIMARY_WEB_ADDRESS;

        public static _tagpropertykey CONTACT_PERSONAL_WEB_ADDRESS;

        public static _tagpropertykey CONTACT_BUSINESS_WEB_ADDRESS;

        public static _tagpropertykey CONTACT_INSTANT_MESSENGER;

        public static _tagpropertykey CONTACT_INSTANT_MESSENGER2;

        public static _tagpropertykey CONTACT_INSTANT_MESSENGER3;

        public static _tagpropertykey CONTACT_COMPANY_NAME;

        public static _tagpropertykey CONTACT_PHONETIC_COMPANY_NAME;

        public static _tagpropertykey CONTACT_ROLE;

        public static _tagpropertykey CONTACT_BIRTHDATE;

        public static _tagpropertykey CONTACT_PRIMARY_FAX;

        public static _tagpropertykey CONTACT_SPOUSE;

        public static _tagpropertykey CONTACT_CHILDREN;

        public static _tagpropertykey CONTACT_ASSISTANT;

        public static _tagpropertykey CONTACT_ANNIVERSARY_DATE;

        public static _tagpropertykey MUSIC_ALBUM;

        public static _tagpropertykey MUSIC_TRACK;

        public static _tagpropertykey MUSIC_LYRICS;

        public static _tagpropertykey MUSIC_MOOD;

        public static _tagpropertykey AUDIO_BITRATE;

        public static _tagpropertykey AUDIO_CHANNEL_COUNT;

        public static _tagpropertykey AUDIO_FORMAT_CODE;

        public static _tagpropertykey AUDIO_BIT_DEPTH;

        /// <summary>
        /// When values read under the channel count, bit depth and block alignment keys describe
        /// uncompressed PCM, they are linked. Two channels at 16 bits give 2 × 16 / 8 = 4 bytes per
        /// block, and 44,100 blocks per second then give 176,400 bytes per second.
        /// </summary>
        public static _tagpropertykey AUDIO_BLOCK_ALIGNMENT;

        public static _tagpropertykey VIDEO_AUTHOR;

        public static _tagpropertykey VIDEO_RECORDEDTV_STATION_NAME;

        public static _tagpropertykey VIDEO_RECORDEDTV_CHANNEL_NUMBER;

        public static _tagpropertykey VIDEO_RECORDEDTV_REPEAT;

        public static _tagpropertykey VIDEO_BUFFER_SIZE;

        public static _tagpropertykey VIDEO_CREDITS;

        public static _tagpropertykey VIDEO_KEY_FRAME_DISTANCE;

        public static _tagpropertykey VIDEO_QUALITY_SETTING;

        public static _tagpropertykey VIDEO_SCAN_TYPE;

        public static _tagpropertykey VIDEO_BITRATE;

        /// <summary>
        /// A FourCC value packs four ASCII characters into one 32-bit number with the first
        /// character in the lowest byte. For example, 'A','B','C','D' packs to 0x44434241.
        /// </summary>
        public static _tagpropertykey VIDEO_FOURCC_CODE;

        public static _tagpropertykey VIDEO_FRAMERATE;

        public static _tagpropertykey COMMON_INFORMATION_SUBJECT;

        public static _tagpropertykey COMMON_INFORMATION_BODY_TEXT;

        public static _tagpropertykey COMMON_INFORMATION_PRIORITY;

        public static _tagpropertykey COMMON_INFORMATION_START_DATETIME;

        public static _tagpropertykey COMMON_INFORMATION_END_DATETIME;

        public static _tagpropertykey COMMON_INFORMATION_NOTES;

        public static _tagpropertykey EMAIL_TO_LINE;

        public static _tagpropertykey EMAIL_CC_LINE;

        public static _tagpropertykey EMAIL_BCC_LINE;

        public static _tagpropertykey EMAIL_HAS_BEEN_READ;

        public static _tagpropertykey EMAIL_RECEIVED_TIME;

        public static _tagpropertykey EMAIL_HAS_ATTACHMENTS;

        public static _tagpropertykey EMAIL_SENDER_ADDRESS;

        public static _tagpropertykey APPOINTMENT_LOCATION;

        public static _tagpropertykey APPOINTMENT_TYPE;

        public static _tagpropertykey APPOINTMENT_REQUIRED_ATTENDEES;

        public static _tagpropertykey APPOINTMENT_OPTIONAL_ATTENDEES;

        public static _tagpropertykey APPOINTMENT_ACCEPTED_ATTENDEES;

        public static _tagpropertykey APPOINTMENT_RESOURCES;

        public static _tagpropertykey APPOINTMENT_TENTATIVE_ATTENDEES;

        public static _tagpropertykey APPOINTMENT_DECLINED_ATTENDEES;

        public static _tagpropertykey TASK_STATUS;

        public static _tagpropertykey TASK_PERCENT_COMPLETE;

        public static _tagpropertykey TASK_REMINDER_DATE;

        public static _tagpropertykey TASK_OWNER;

        public static _tagpropertykey STORAGE_TYPE;

        public static _tagpropertykey STORAGE_FILE_SYSTEM_TYPE;

        /// <summary>
        /// Capacity and free space in bytes are both 64-bit quantities for most modern storage.
        /// With a capacity of 8,000,000,000 and 2,000,000,000 free, used space is 6,000,000,000 and
        /// 6,000,000,000 × 100 / 8,000,000,000 = 75 percent. That product fits in ulong but not in
        /// uint.
        /// </summary>
        public static _tagpropertykey STORAGE_CAPACITY;

        public static _tagpropertykey STORAGE_FREE_SPACE_IN_BYTES;

        public static _tagpropertykey STORAGE_FREE_SPACE_IN_OBJECTS;

        public static _tagpropertykey STORAGE_DESCRIPTION;

        public static _tagpropertykey STORAGE_SERIAL_NUMBER;

        public static _tagpropertykey STORAGE_MAX_OBJECT_SIZE;

        public static _tagpropertykey STORAGE_CAPACITY_IN_OBJECTS;

        public static _tagpropertykey STORAGE_ACCESS_CAPABILITY;

        public static _tagpropertykey NETWORK_ASSOCIATION_HOST_NETWORK_IDENTIFIERS;

        public static _tagpropertykey NETWORK_ASSOCIATION_X509V3SEQUENCE;

        public static _tagpropertykey STILL_IMAGE_CAPTURE_RESOLUTION;

        public static _tagpropertykey STILL_IMAGE_CAPTURE_FORMAT;

        public static _tagpropertykey STILL_IMAGE_COMPRESSION_SETTING;

        public static _tagpropertykey STILL_IMAGE_WHITE_BALANCE;

        public static _tagpropertykey STILL_IMAGE_RGB_GAIN;

        public static _tagpropertykey STILL_IMAGE_FNUMBER;

        public static _tagpropertykey STILL_IMAGE_FOCAL_LENGTH;

        public static _tagpropertykey STILL_IMAGE_FOCUS_DISTANCE;

        public static _tagpropertykey STILL_IMAGE_FOCUS_MODE;

        public static _tagpropertykey STILL_IMAGE_EXPOSURE_METERING_MODE;

        public static _tagpropertykey STILL_IMAGE_FLASH_MODE;

        public static _tagpropertykey STILL_IMAGE_EXPOSURE_TIME;

        public static _tagpropertykey STILL_IMAGE_EXPOSURE_PROGRAM_MODE;

        public static _tagpropertykey STILL_IMAGE_EXPOSURE_INDEX;

        public static _tagpropertykey STILL_IMAGE_EXPOSURE_BIAS_COMPENSATION;

        public static _tagpropertykey STILL_IMAGE_CAPTURE_DELAY;

        public static _tagpropertykey STILL_IMAGE_CAPTURE_MODE;

        public static _tagpropertykey STILL_IMAGE_CONTRAST;

        public static _tagpropertykey STILL_IMAGE_SHARPNESS;

        public static _tagpropertykey STILL_IMAGE_DIGITAL_ZOOM;

        public static _tagpropertykey STILL_IMAGE_EFFECT_MODE;

        /// <summary>
        /// Burst settings combine by simple arithmetic: 5 shots at an interval of 200 units have 4
        /// gaps between them, so the first and last shot are 4 × 200 = 800 units apart. Timelapse
        /// number and interval work the same way.
        /// </summary>
        public static _tagpropertykey STILL_IMAGE_BURST_NUMBER;

        public static _tagpropertykey STILL_IMAGE_BURST_INTERVAL;

        public static _tagpropertykey STILL_IMAGE_TIMELAPSE_NUMBER;

        public static _tagpropertykey STILL_IMAGE_TIMELAPSE_INTERVAL;

        public static _tagpropertykey STILL_IMAGE_FOCUS_METERING_MODE;

        public static _tagpropertykey STILL_IMAGE_UPLOAD_URL;

        public static _tagpropertykey STILL_IMAGE_ARTIST;

        public static _tagpropertykey SMS_PROVIDER;

        public static _tagpropertykey SMS_TIMEOUT;

        /// <summary>
        /// A message longer than the maximum payload has to be split before sending. With a payload
        /// limit of 140 and a 300-unit message, that means 3 parts: 140, 140 and 20.
        /// </summary>
        public static _tagpropertykey SMS_MAX_PAYLOAD;

        public static _tagpropertykey SMS_ENCODING;

        /// <summary>
        /// An offset and a length together describe a half-open range. Offset 100 with length 50
        /// covers positions 100 through 149, and the next section would start at 150.
        /// </summary>
        public static _tagpropertykey SECTION_DATA_OFFSET;

        public static _tagpropertykey SECTION_DATA_LENGTH;

        public static _tagpropertykey SECTION_DATA_UNITS;

        public static _tagpropertykey SECTION_DATA_REFERENCED_OBJECT_RESOURCE;

        public static _tagpropertykey RENDERING_INFORMATION_PROFILES;

        public static _tagpropertykey RENDERING_INFORMATION_PROFILE_ENTRY_TYPE;

        public static _tagpropertykey RENDERING_INFORMATION_PROFILE_ENTRY_CREATABLE_RESOURCES;

        /// <summary>
        /// A WPD client identifies itself when opening a device by passing a values collection
        /// keyed by its name and version parts. A client at version 1.2.3 stores major 1, minor 2
        /// and revision 3 as three separate values.
        /// </summary>
        public static _tagpropertykey CLIENT_NAME;

        public static _tagpropertykey CLIENT_MAJOR_VERSION;

        public static _tagpropertykey CLIENT_MINOR_VERSION;

        public static _tagpropertykey CLIENT_REVISION;

        public static _tagpropertykey CLIENT_WMDRM_APPLICATION_PRIVATE_KEY;

        public static _tagpropertykey CLIENT_WMDRM_APPLICATION_CERTIFICATE;

        public static _tagpropertykey CLIENT_SECURITY_QUALITY_OF_SERVICE;

        public static _tagpropertykey CLIENT_DESIRED_ACCESS;

        public static _tagpropertykey CLIENT_SHARE_MODE;

        public static _tagpropertykey CLIENT_EVENT_COOKIE;

        /// <summary>
        /// The attribute form decides which of the following attribute keys apply. A range form is
        /// read through the min, max and step keys, an enumeration form through the elements key,
        /// and a regular-expression form through the expression key.
        /// </summary>
        public static _tagpropertykey PROPERTY_ATTRIBUTE_FORM;

        public static _tagpropertykey PROPERTY_ATTRIBUTE_CAN_READ;

        public static _tagpropertykey PROPERTY_ATTRIBUTE_CAN_WRITE;

        public static _tagpropertykey PROPERTY_ATTRIBUTE_CAN_DELETE;

        public static _tagpropertykey PROPERTY_ATTRIBUTE_DEFAULT_VALUE;

        public static _tagpropertykey PROPERTY_ATTRIBUTE_FAST_PROPERTY;

        /// <summary>
        /// In a range form the valid values are min + k × step up to max. With min 0, max 100 and
        /// step 25, the allowed values are 0, 25, 50, 75 and 100, and 60 would be rejected.
        /// </summary>
        public static _tagpropertykey PROPERTY_ATTRIBUTE_RANGE_MIN;

        public static _tagpropertykey PROPERTY_ATTRIBUTE_RANGE_MAX;

        public static _tagpropertykey PROPERTY_ATTRIBUTE_RANGE_STEP;

        public static _tagpropertykey PROPERTY_ATTRIBUTE_ENUMERATION_ELEMENTS;

        public static _tagpropertykey PROPERTY_ATTRIBUTE_REGULAR_EXPRESSION;

        public static _tagpropertykey PROPERTY_ATTRIBUTE_MAX_SIZE;

        public static _tagpropertykey CLASS_EXTENSION_OPTIONS_SUPPORTED_CONTENT_TYPES;

        public static _tagpropertykey CLASS_EXTENSION_OPTIONS_DONT_REGISTER_DEVICE_INTERFACE;

        public static _tagpropertykey CLASS_EXTENSION_OPTIONS_REGISTER_PRIVATE_DEVICE_INTERFACE;

        public static _tagpropertykey RESOURCE_ATTRIBUTE_TOTAL_SIZE;

        public static _tagpropertykey RESOURCE_ATTRIBUTE_CAN_READ;

        public static _tagpropertykey RESOURCE_ATTRIBUTE_CAN_WRITE;

        public static _tagpropertykey RESOURCE_ATTRIBUTE_CAN_DELETE;

        /// <summary>
        /// An optimal buffer size sets the chunk length for streaming a resource. A 1,000-byte
        /// resource read with a 256-byte buffer takes four reads, of 256, 256, 256 and 232 bytes.
        /// </summary>
        public static _tagpropertykey RESOURCE_ATTRIBUTE_OPTIMAL_READ_BUFFER_SIZE;

        public static _tagpropertykey RESOURCE_ATTRIBUTE_OPTIMAL_WRITE_BUFFER_SIZE;

        public static _tagpropertykey RESOURCE_ATTRIBUTE_FORMAT;

        public static _tagpropertykey RESOURCE_ATTRIBUTE_RESOURCE_KEY;

        public static _tagpropertykey DEVICE_SYNC_PARTNER;

        public static _tagpropertykey DEVICE_FIRMWARE_VERSION;

        public static _tagpropertykey DEVICE_POWER_LEVEL;

        public static _tagpropertykey DEVICE_POWER_SOURCE;

        public static _tagpropertykey DEVICE_PROTOCOL;

        public static _tagpropertykey DEVICE_MANUFACTURER;

        public static _tagpropertykey DEVICE_MODEL;

        public static _tagpropertykey DEVICE_SERIAL_NUMBER;

        public static _tagpropertykey DEVICE_SUPPORTS_NON_CONSUMABLE;

        public static _tagpropertykey DEVICE_DATETIME;

        public static _tagpropertykey DEVICE_FRIENDLY_NAME;

        public static _tagpropertykey DEVICE_SUPPORTED_DRM_SCHEMES;

        public static _tagpropertykey DEVICE_SUPPORTED_FORMATS_ARE_ORDERED;

        public static _tagpropertykey DEVICE_TYPE;

        public static _tagpropertykey DEVICE_NETWORK_IDENTIFIER;

        /// <summary>
        /// Events arrive from WPD as value collections, and these keys are looked up in each
        /// incoming one. A key that a given event does not carry comes back as a COM error HRESULT,
        /// which the interop layer raises as an exception, so handlers check for presence first.
        /// </summary>
        public static _tagpropertykey EVENT_PARAMETER_PNP_DEVICE_ID;

        public static _tagpropertykey EVENT_PARAMETER_EVENT_ID;

        public static _tagpropertykey EVENT_PARAMETER_OPERATION_STATE;

        public static _tagpropertykey EVENT_PARAMETER_OPERATION_PROGRESS;

        public static _tagpropertykey EVENT_PARAMETER_OBJECT_PARENT_PERSISTENT_UNIQUE_ID;

        public static _tagpropertykey EVENT_PARAMETER_OBJECT_CREATION_COOKIE;

        public static _tagpropertykey EVENT_PARAMETER_CHILD_HIERARCHY_CHANGED;

        public static _tagpropertykey EVENT_OPTION_IS_BROADCAST_EVENT;

        public static _tagpropertykey EVENT_OPTION_IS_AUTOPLAY_EVENT;

        public static _tagpropertykey API_OPTION_USE_CLEAR_DATA_STREAM;

        public static _tagpropertykey API_OPTION_IOCTL_ACCESS;

        /// <summary>
        /// To send a command key, WPD splits it: its fmtid is written into the parameter collection
        /// as the command category and its pid as the command ID, both before the send call.
        /// </summary>
        public static _tagpropertykey COMMAND_COMMON_RESET_DEVICE;

        public static _tagpropertykey COMMAND_COMMON_GET_OBJECT_IDS_FROM_PERSISTENT_UNIQUE_IDS;

        public static _tagpropertykey COMMAND_COMMON_SAVE_CLIENT_INFORMATION;

        public static _tagpropertykey PROPERTY_COMMON_COMMAND_CATEGORY;

        public static _tagpropertykey PROPERTY_COMMON_COMMAND_ID;

        /// <summary>
        /// A send call that returns without error only means the command was delivered. The
        /// command's own outcome is the HRESULT value carried back in the response collection,
        /// which has to be checked separately.
        /// </summary>
        public static _tagpropertykey PROPERTY_COMMON_HRESULT;

        public static _tagpropertykey PROPERTY_COMMON_DRIVER_ERROR_CODE;

        public static _tagpropertykey PROPERTY_COMMON_COMMAND_TARGET;

        public static _tagpropertykey PROPERTY_COMMON_PERSISTENT_UNIQUE_IDS;

        public static _tagpropertykey PROPERTY_COMMON_OBJECT_IDS;

        public static _tagpropertykey PROPERTY_COMMON_CLIENT_INFORMATION;

        public static _tagpropertykey PROPERTY_COMMON_CLIENT_INFORMATION_CONTEXT;

        public static _tagpropertykey OPTION_VALID_OBJECT_IDS;

        /// <summary>
        /// Enumeration runs start, then next repeatedly, then end, all sharing the context value
        /// returned by start. With 10 objects requested per call and 25 children, the next calls
        /// return 10, 10 and 5, and a following call returns none.
        /// </summary>
        public static _tagpropertykey COMMAND_OBJECT_ENUMERATION_START_FIND;

        public static _tagpropertykey COMMAND_OBJECT_ENUMERATION_FIND_NEXT;

        public static _tagpropertykey COMMAND_OBJECT_ENUMERATION_END_FIND;

        public static _tagpropertykey PROPERTY_OBJECT_ENUMERATION_PARENT_ID;

        public static _tagpropertykey PROPERTY_OBJECT_ENUMERATION_FILTER;

        public static _tagpropertykey PROPERTY_OBJECT_ENUMERATION_OBJECT_IDS;

        public static _tagpropertykey PROPERTY_OBJECT_ENUMERATION_CONTEXT;

        public static _tagpropertykey PROPERTY_OBJECT_ENUMERATION_NUM_OBJECTS_REQUESTED;

        public static _tagpropertykey COMMAND_OBJECT_PROPERTIES_GET_SUPPORTED;

        public static _tagpropertykey COMMAND_OBJECT_PROPERTIES_GET_ATTRIBUTES;

        public static _tagpropertykey COMMAND_OBJECT_PROPERTIES_GET;

        public static _tagpropertykey COMMAND_OBJECT_PROPERTIES_SET;

        public static _tagpropertykey COMMAND_OBJECT_PROPERTIES_GET_ALL;

        public static _tagpropertykey COMMAND_OBJECT_PROPERTIES_DELETE;

        public static _tagpropertykey PROPERTY_OBJECT_PROPERTIES_OBJECT_ID;

        public static _tagpropertykey PROPERTY_OBJECT_PROPERTIES_PROPERTY_KEYS;

        public static _tagpropertykey PROPERTY_OBJECT_PROPERTIES_PROPERTY_ATTRIBUTES;

        public static _tagpropertykey PROPERTY_OBJECT_PROPERTIES_PROPERTY_VALUES;

        public static _tagpropertykey PROPERTY_OBJECT_PROPERTIES_PROPERTY_WRITE_RESULTS;

        /// <summary>
        /// Each bulk family runs start, next and end in that order and passes the context from
        /// start into the later calls. End is still sent after an error partway through so the
        /// device can release that context.
        /// </summary>
        public static _tagpropertykey COMMAND_OBJECT_PROPERTIES_BULK_GET_VALUES_BY_OBJECT_LIST_START;

        public static _tagpropertykey COMMAND_OBJECT_PROPERTIES_BULK_GET_VALUES_BY_OBJECT_LIST_NEXT;

        public static _tagpropertykey COMMAND_OBJECT_PROPERTIES_BULK_GET_VALUES_BY_OBJECT_LIST_END;

        public static _tagpropertykey COMMAND_OBJECT_PROPERTIES_BULK_GET_VALUES_BY_OBJECT_FORMAT_START;

        public static _tagpropertykey COMMAND_OBJECT_PROPERTIES_BULK_GET_VALUES_BY_OBJECT_FORMAT_NEXT;

        public static _tagpropertykey COMMAND_OBJECT_PROPERTIES_BULK_GET_VALUES_BY_OBJECT_FORMAT_END;

        public static _tagpropertykey COMMAND_OBJECT_PROPERTIES_BULK_SET_VALUES_BY_OBJECT_LIST_START;

        public static _tagpropertykey COMMAND_OBJECT_PROPERTIES_BULK_SET_VALUES_BY_OBJECT_LIST_NEXT;

        public static _tagpropertykey COMMAND_OBJECT_PROPERTIES_BULK_SET_VALUES_BY_OBJECT_LIST_END;

        public static _tagpropertykey PROPERTY_OBJECT_PROPERTIES_BULK_OBJECT_IDS;

        public static _tagpropertykey PROPERTY_OBJECT_PROPERTIES_BULK_CONTEXT;

        public static _tagpropertykey PROPERTY_OBJECT_PROPERTIES_BULK_VALUES;

        public static _tagpropertykey PROPERTY_OBJECT_PROPERTIES_BULK_PROPERTY_KEYS;

        public static _tagpropertykey PROPERTY_OBJECT_PROPERTIES_BULK_DEPTH;

        public static _tagpropertykey PROPERTY_OBJECT_PROPERTIES_BULK_PARENT_OBJECT_ID;

        public static _tagpropertykey PROPERTY_OBJECT_PROPERTIES_BULK_OBJECT_FORMAT;

        public static _tagpropertykey PROPERTY_OBJECT_PROPERTIES_BULK_WRITE_RESULTS;

        /// <summary>
        /// Resource access opens a resource to get a context, reads, writes or seeks against that
        /// context, and finally closes it. Calls made after close, or with a context from another
        /// open, have no stream to act on.
        /// </summary>
        public static _tagpropertykey COMMAND_OBJECT_RESOURCES_GET_SUPPORTED;

        public static _tagpropertykey COMMAND_OBJECT_RESOURCES_GET_ATTRIBUTES;

        public static _tagpropertykey COMMAND_OBJECT_RESOURCES_OPEN;

        public static _tagpropertykey COMMAND_OBJECT_RESOURCES_READ;

        public static _tagpropertykey COMMAND_OBJECT_RESOURCES_WRITE;

        public static _tagpropertykey COMMAND_OBJECT_RESOURCES_CLOSE;

        public static _tagpropertykey COMMAND_OBJECT_RESOURCES_DELETE;

        public static _tagpropertykey COMMAND_OBJECT_RESOURCES_CREATE_RESOURCE;

        public static _tagpropertykey COMMAND_OBJECT_RESOURCES_REVERT;

        public static _tagpropertykey COMMAND_OBJECT_RESOURCES_SEEK;

        public static _tagpropertykey PROPERTY_OBJECT_RESOURCES_OBJECT_ID;

        public static _tagpropertykey PROPERTY_OBJECT_RESOURCES_ACCESS_MODE;

        public static _tagpropertykey PROPERTY_OBJECT_RESOURCES_RESOURCE_KEYS;

        public static _tagpropertykey PROPERTY_OBJECT_RESOURCES_RESOURCE_ATTRIBUTES;

        public static _tagpropertykey PROPERTY_OBJECT_RESOURCES_CONTEXT;

        /// <summary>
        /// A read may return fewer bytes than requested, so the bytes-read value, not the requested
        /// count, says how much data is valid. Requesting 256 from a 1,000-byte resource yields
        /// 256, 256, 256, 232 and then 0, which ends the loop.
        /// </summary>
        public static _tagpropertykey PROPERTY_OBJECT_RESOURCES_NUM_BYTES_TO_READ;

        public static _tagpropertykey PROPERTY_OBJECT_RESOURCES_NUM_BYTES_READ;

        public static _tagpropertykey PROPERTY_OBJECT_RESOURCES_NUM_BYTES_TO_WRITE;

        public static _tagpropertykey PROPERTY_OBJECT_RESOURCES_NUM_BYTES_WRITTEN;

        public static _tagpropertykey PROPERTY_OBJECT_RESOURCES_DATA;

        public static _tagpropertykey PROPERTY_OBJECT_RESOURCES_OPTIMAL_TRANSFER_BUFFER_SIZE;

        /// <summary>
        /// A seek position is the origin plus the offset. From a current position of 100, an offset
        /// of -20 lands at 80, and the position-from-start value then reports 80.
        /// </summary>
        public static _tagpropertykey PROPERTY_OBJECT_RESOURCES_SEEK_OFFSET;

        public static _tagpropertykey PROPERTY_OBJECT_RESOURCES_SEEK_ORIGIN_FLAG;

        public static _tagpropertykey PROPERTY_OBJECT_RESOURCES_POSITION_FROM_START;

        public static _tagpropertykey OPTION_OBJECT_RESOURCES_SEEK_ON_READ_SUPPORTED;

        public static _tagpropertykey OPTION_OBJECT_RESOURCES_SEEK_ON_WRITE_SUPPORTED;

        /// <summary>
        /// Creating an object with data runs create, then write repeatedly under the returned
        /// context, then commit. Revert discards a partly written object instead, and only commit
        /// makes it visible on the device.
        /// </summary>
        public static _tagpropertykey COMMAND_OBJECT_MANAGEMENT_CREATE_OBJECT_WITH_PROPERTIES_ONLY;

        public static _tagpropertykey COMMAND_OBJECT_MANAGEMENT_CREATE_OBJECT_WITH_PROPERTIES_AND_DATA;

        public static _tagpropertykey COMMAND_OBJECT_MANAGEMENT_WRITE_OBJECT_DATA;

        public static _tagpropertykey COMMAND_OBJECT_MANAGEMENT_COMMIT_OBJECT;

        public static _tagpropertykey COMMAND_OBJECT_MANAGEMENT_REVERT_OBJECT;

        public static _tagpropertykey COMMAND_OBJECT_MANAGEMENT_DELETE_OBJECTS;

        public static _tagpropertykey COMMAND_OBJECT_MANAGEMENT_MOVE_OBJECTS;

        public static _tagpropertykey COMMAND_OBJECT_MANAGEMENT_COPY_OBJECTS;

        public static _tagpropertykey PROPERTY_OBJECT_MANAGEMENT_CREATION_PROPERTIES;

        public static _tagpropertykey PROPERTY_OBJECT_MANAGEMENT_CONTEXT;

        public static _tagpropertykey PROPERTY_OBJECT_MANAGEMENT_NUM_BYTES_TO_WRITE;

        public static _tagpropertykey PROPERTY_OBJECT_MANAGEMENT_NUM_BYTES_WRITTEN;

        public static _tagpropertykey PROPERTY_OBJECT_MANAGEMENT_DATA;

        public static _tagpropertykey PROPERTY_OBJECT_MANAGEMENT_OBJECT_ID;

        public static _tagpropertykey PROPERTY_OBJECT_MANAGEMENT_DELETE_OPTIONS;

        public static _tagpropertykey PROPERTY_OBJECT_MANAGEMENT_OPTIMAL_TRANSFER_BUFFER_SIZE;

        public static _tagpropertykey PROPERTY_OBJECT_MANAGEMENT_OBJECT_IDS;

        public static _tagpropertykey PROPERTY_OBJECT_MANAGEMENT_DELETE_RESULTS;

        public static _tagpropertykey PROPERTY_OBJECT_MANAGEMENT_DESTINATION_FOLDER_OBJECT_ID;

        public static _tagpropertykey PROPERTY_OBJECT_MANAGEMENT_MOVE_RESULTS;

        public static _tagpropertykey PROPERTY_OBJECT_MANAGEMENT_COPY_RESULTS;

        public static _tagpropertykey OPTION_OBJECT_MANAGEMENT_RECURSIVE_DELETE_SUPPORTED;

        /// <summary>
        /// Each capability query has a matching result key that the device fills in its response.
        /// Reading the wrong result key after a query finds nothing, because the key and the query
        /// have to match.
        /// </summary>
        public static _tagpropertykey COMMAND_CAPABILITIES_GET_SUPPORTED_COMMANDS;

        public static _tagpropertykey COMMAND_CAPABILITIES_GET_COMMAND_OPTIONS;

        public static _tagpropertykey COMMAND_CAPABILITIES_GET_SUPPORTED_FUNCTIONAL_CATEGORIES;

        public static _tagpropertykey COMMAND_CAPABILITIES_GET_FUNCTIONAL_OBJECTS;

        public static _tagpropertykey COMMAND_CAPABILITIES_GET_SUPPORTED_CONTENT_TYPES;

        public static _tagpropertykey COMMAND_CAPABILITIES_GET_SUPPORTED_FORMATS;

        public static _tagpropertykey COMMAND_CAPABILITIES_GET_SUPPORTED_FORMAT_PROPERTIES;

        public static _tagpropertykey COMMAND_CAPABILITIES_GET_FIXED_PROPERTY_ATTRIBUTES;

        public static _tagpropertykey COMMAND_CAPABILITIES_GET_SUPPORTED_EVENTS;

        public static _tagpropertykey COMMAND_CAPABILITIES_GET_EVENT_OPTIONS;

        public static _tagpropertykey PROPERTY_CAPABILITIES_SUPPORTED_COMMANDS;

        public static _tagpropertykey PROPERTY_CAPABILITIES_COMMAND;

        public static _tagpropertykey PROPERTY_CAPABILITIES_COMMAND_OPTIONS;

        public static _tagpropertykey PROPERTY_CAPABILITIES_FUNCTIONAL_CATEGORIES;

        public static _tagpropertykey PROPERTY_CAPABILITIES_FUNCTIONAL_CATEGORY;

        public static _tagpropertykey PROPERTY_CAPABILITIES_FUNCTIONAL_OBJECTS;

        public static _tagpropertykey PROPERTY_CAPABILITIES_CONTENT_TYPES;

        public static _tagpropertykey PROPERTY_CAPABILITIES_CONTENT_TYPE;

        public static _tagpropertykey PROPERTY_CAPABILITIES_FORMATS;

        public static _tagpropertykey PROPERTY_CAPABILITIES_FORMAT;

        public static _tagpropertykey PROPERTY_CAPABILITIES_PROPERTY_KEYS;

        public static _tagpropertykey PROPERTY_CAPABILITIES_PROPERTY_ATTRIBUTES;

        public static _tagpropertykey PROPERTY_CAPABILITIES_SUPPORTED_EVENTS;

        public static _tagpropertykey PROPERTY_CAPABILITIES_EVENT;

        public static _tagpropertykey PROPERTY_CAPABILITIES_EVENT_OPTIONS;

        public static _tagpropertykey COMMAND_STORAGE_FORMAT;

        public static _tagpropertykey COMMAND_STORAGE_EJECT;

        public static _tagpropertykey PROPERTY_STORAGE_OBJECT_ID;

        public static _tagpropertykey PROPERTY_STORAGE_DESTINATION_OBJECT_ID;

        public static _tagpropertykey COMMAND_SMS_SEND;

        public static _tagpropertykey PROPERTY_SMS_RECIPIENT;

        public static _tagpropertykey PROPERTY_SMS_MESSAGE_TYPE;

        public static _tagpropertykey PROPERTY_SMS_TMESSAGE;

        public static _tagpropertykey PROPERTY_SMS_BINARY_MESSAGE;

        public static _tagpropertykey OPTION_SMS_BINARY_MESSAGE_SUPPORTED;

        public static _tagpropertykey COMMAND_STILL_IMAGE_CAPTURE_INITIATE;

        public static _tagpropertykey COMMAND_MEDIA_CAPTURE_START;

        public static _tagpropertykey COMMAND_MEDIA_CAPTURE_STOP;

        public static _tagpropertykey COMMAND_MEDIA_CAPTURE_PAUSE;

        public static _tagpropertykey COMMAND_DEVICE_HINTS_GET_CONTENT_LOCATION;

        public static _tagpropertykey PROPERTY_DEVICE_HINTS_CONTENT_TYPE;

        public static _tagpropertykey PROPERTY_DEVICE_HINTS_CONTENT_LOCATIONS;

        public static _tagpropertykey COMMAND_CLASS_EXTENSION_WRITE_DEVICE_INFORMATION;

        public static _tagpropertykey PROPERTY_CLASS_EXTENSION_DEVICE_INFORMATION_VALUES;

        public static _tagpropertykey PROPERTY_CLASS_EXTENSION_DEVICE_INFORMATION_WRITE_RESULTS;

        public static _tagpropertykey COMMAND_GENERATE_KEYPAIR;

        public static _tagpropertykey COMMAND_COMMIT_KEYPAIR;

        public static _tagpropertykey COMMAND_PROCESS_WIRELESS_PROFILE;

        public static _tagpropertykey PROPERTY_PUBLIC_KEY;

        /// <summary>
        /// Vendor operations with a data phase run execute with data to read or write, then read or
        /// write data repeatedly, then end data transfer. All of these calls share one transfer
        /// context.
        /// </summary>
        public static _tagpropertykey COMMAND_GET_SUPPORTED_VENDOR_OPCODES;

        public static _tagpropertykey COMMAND_EXECUTE_COMMAND_WITHOUT_DATA_PHASE;

        public static _tagpropertykey COMMAND_EXECUTE_COMMAND_WITH_DATA_TO_READ;

        public static _tagpropertykey COMMAND_EXECUTE_COMMAND_WITH_DATA_TO_WRITE;

        public static _tagpropertykey COMMAND_READ_DATA;

        public static _tagpropertykey COMMAND_WRITE_DATA;

        public static _tagpropertykey COMMAND_END_DATA_TRANSFER;

        public static _tagpropertykey COMMAND_GET_VENDOR_EXTENSION_DESCRIPTION;

        public static _tagpropertykey PROPERTY_OPERATION_CODE;

        public static _tagpropertykey PROPERTY_OPERATION_PARAMS;

        public static _tagpropertykey PROPERTY_RESPONSE_CODE;

        public static _tagpropertykey PROPERTY_RESPONSE_PARAMS;

        public static _tagpropertykey PROPERTY_VENDOR_OPERATION_CODES;

        public static _tagpropertykey PROPERTY_TRANSFER_CONTEXT;

        /// <summary>
        /// A total data size splits into reads of at most the requested byte count. For 10,000
        /// bytes read 4,096 at a time, the reads return 4,096, 4,096 and 1,808, and the bytes-read
        /// values sum back to the total.
        /// </summary>
        public static _tagpropertykey PROPERTY_TRANSFER_TOTAL_DATA_SIZE;

        public static _tagpropertykey PROPERTY_TRANSFER_NUM_BYTES_TO_READ;

        public static _tagpropertykey PROPERTY_TRANSFER_NUM_BYTES_READ;

        public static _tagpropertykey PROPERTY_TRANSFER_NUM_BYTES_TO_WRITE;

        public static _tagpropertykey PROPERTY_TRANSFER_NUM_BYTES_WRITTEN;

        public static _tagpropertykey PROPERTY_OPTIMAL_TRANSFER_BUFFER_SIZE;

        public static _tagpropertykey PROPERTY_VENDOR_EXTENSION_DESCRIPTION;

        public static _tagpropertykey PROPERTY_TRANSFER_DATA;

        /// <summary>
        /// Each field is 20 bytes, a 16-byte GUID plus a 4-byte pid, which is larger than the size
        /// the runtime reads or writes atomically. A reader on one thread can observe a mix of old
        /// and new halves while another thread assigns, so fields should be set before other
        /// threads read them.
        /// </summary>
        public static _tagpropertykey PROPERTY_EVENT_PARAMS;
    }
}
