CREATE TABLE _schema_version (
    version int PRIMARY KEY,
    script_name text,
    applied_at timestamptz DEFAULT now()
);

CREATE TABLE note (
    id serial PRIMARY KEY,
    body text NOT NULL,
    created_at timestamptz DEFAULT now()
);
