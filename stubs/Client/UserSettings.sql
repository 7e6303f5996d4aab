-- Stand-in for the Em2s user settings store: one JSON value per user and setting key
-- (key "UserPreferences" holds the display units: {"DisplayUnits": {"<quantity id>": "<unit id>"}}).
CREATE TABLE IF NOT EXISTS UserSettings (
    LoginName TEXT NOT NULL,
    SettingKey TEXT NOT NULL,
    Value TEXT NOT NULL,
    PRIMARY KEY (LoginName, SettingKey)
);
