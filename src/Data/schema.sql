-- The book's tables in their first shape. AppDatabase runs this once on a new book, then its
-- catch-up steps add what later builds need (batches, stores, godowns and their columns).
-- Dates are unix seconds; every row the server keeps carries sync_id, device_id and updated_at.

CREATE TABLE app_settings (
    key        TEXT NOT NULL PRIMARY KEY,
    value      TEXT NOT NULL,
    updated_at INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE shops (
    id         INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    name       TEXT NOT NULL DEFAULT '',
    owner_name TEXT NOT NULL DEFAULT '',
    phone      TEXT NOT NULL DEFAULT '',
    email      TEXT NOT NULL DEFAULT '',
    address    TEXT NOT NULL DEFAULT '',
    gstin      TEXT NULL,
    updated_at INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE units (
    id           INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    sync_id      TEXT NOT NULL UNIQUE,
    device_id    TEXT NOT NULL DEFAULT '',
    updated_at   INTEGER NOT NULL DEFAULT 0,
    code         TEXT NOT NULL,
    name         TEXT NOT NULL,
    base_unit_id INTEGER NULL,
    factor       REAL NOT NULL DEFAULT 1,
    is_system    INTEGER NOT NULL DEFAULT 0,
    is_archived  INTEGER NOT NULL DEFAULT 0,
    sort_order   INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE categories (
    id          INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    sync_id     TEXT NOT NULL UNIQUE,
    device_id   TEXT NOT NULL DEFAULT '',
    updated_at  INTEGER NOT NULL DEFAULT 0,
    name        TEXT NOT NULL,
    kind        TEXT NOT NULL DEFAULT 'product',
    icon_emoji  TEXT NOT NULL DEFAULT '',
    is_archived INTEGER NOT NULL DEFAULT 0,
    sort_order  INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE parties (
    id          INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    sync_id     TEXT NOT NULL UNIQUE,
    device_id   TEXT NOT NULL DEFAULT '',
    updated_at  INTEGER NOT NULL DEFAULT 0,
    name        TEXT NOT NULL,
    kind        TEXT NOT NULL DEFAULT 'customer',
    phone       TEXT NOT NULL DEFAULT '',
    address     TEXT NOT NULL DEFAULT '',
    gstin       TEXT NULL,
    is_archived INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE products (
    id              INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    sync_id         TEXT NOT NULL UNIQUE,
    device_id       TEXT NOT NULL DEFAULT '',
    updated_at      INTEGER NOT NULL DEFAULT 0,
    name            TEXT NOT NULL,
    item_no         INTEGER NOT NULL,
    sku             TEXT NULL,
    barcode         TEXT NULL,
    icon_emoji      TEXT NOT NULL DEFAULT '',
    rack            TEXT NOT NULL DEFAULT '',
    mrp             REAL NULL,
    pack_size       TEXT NOT NULL DEFAULT '',
    hsn             TEXT NULL,
    category_id     INTEGER NULL,
    unit_id         INTEGER NOT NULL,
    sale_price      REAL NOT NULL DEFAULT 0,
    purchase_price  REAL NOT NULL DEFAULT 0,
    tax_rate_pct    REAL NOT NULL DEFAULT 0,
    track_stock     INTEGER NOT NULL DEFAULT 1,
    low_stock_alert REAL NULL,
    expiry_date     INTEGER NULL,
    mfg_date        INTEGER NULL,
    is_archived     INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE sales (
    id              INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    sync_id         TEXT NOT NULL UNIQUE,
    device_id       TEXT NOT NULL DEFAULT '',
    updated_at      INTEGER NOT NULL DEFAULT 0,
    invoice_no      TEXT NOT NULL,
    party_id        INTEGER NULL,
    occurred_at     INTEGER NOT NULL,
    subtotal        REAL NOT NULL DEFAULT 0,
    discount_amount REAL NOT NULL DEFAULT 0,
    tax_amount      REAL NOT NULL DEFAULT 0,
    round_off       REAL NOT NULL DEFAULT 0,
    total           REAL NOT NULL DEFAULT 0,
    paid_amount     REAL NOT NULL DEFAULT 0,
    payment_mode    TEXT NOT NULL DEFAULT 'cash',
    status          TEXT NOT NULL DEFAULT 'confirmed',
    note            TEXT NOT NULL DEFAULT ''
);

CREATE TABLE sale_items (
    id              INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    sync_id         TEXT NOT NULL UNIQUE,
    device_id       TEXT NOT NULL DEFAULT '',
    updated_at      INTEGER NOT NULL DEFAULT 0,
    sale_id         INTEGER NOT NULL,
    product_id      INTEGER NULL,
    description     TEXT NOT NULL DEFAULT '',
    qty             REAL NOT NULL,
    unit_id         INTEGER NULL,
    qty_base        REAL NOT NULL,
    rate            REAL NOT NULL DEFAULT 0,
    discount_amount REAL NOT NULL DEFAULT 0,
    tax_rate_pct    REAL NOT NULL DEFAULT 0,
    line_total      REAL NOT NULL DEFAULT 0,
    sort_order      INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE purchases (
    id              INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    sync_id         TEXT NOT NULL UNIQUE,
    device_id       TEXT NOT NULL DEFAULT '',
    updated_at      INTEGER NOT NULL DEFAULT 0,
    bill_no         TEXT NOT NULL DEFAULT '',
    party_id        INTEGER NULL,
    occurred_at     INTEGER NOT NULL,
    subtotal        REAL NOT NULL DEFAULT 0,
    discount_amount REAL NOT NULL DEFAULT 0,
    tax_amount      REAL NOT NULL DEFAULT 0,
    total           REAL NOT NULL DEFAULT 0,
    paid_amount     REAL NOT NULL DEFAULT 0,
    payment_mode    TEXT NOT NULL DEFAULT 'cash',
    status          TEXT NOT NULL DEFAULT 'confirmed',
    note            TEXT NOT NULL DEFAULT ''
);

CREATE TABLE purchase_items (
    id              INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    sync_id         TEXT NOT NULL UNIQUE,
    device_id       TEXT NOT NULL DEFAULT '',
    updated_at      INTEGER NOT NULL DEFAULT 0,
    purchase_id     INTEGER NOT NULL,
    product_id      INTEGER NULL,
    description     TEXT NOT NULL DEFAULT '',
    qty             REAL NOT NULL,
    unit_id         INTEGER NULL,
    qty_base        REAL NOT NULL,
    rate            REAL NOT NULL DEFAULT 0,
    discount_amount REAL NOT NULL DEFAULT 0,
    tax_rate_pct    REAL NOT NULL DEFAULT 0,
    line_total      REAL NOT NULL DEFAULT 0,
    sort_order      INTEGER NOT NULL DEFAULT 0
);

-- The stock ledger: stock is the sum of qty_base per product, never a stored figure.
CREATE TABLE stock_moves (
    id          INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    sync_id     TEXT NOT NULL UNIQUE,
    device_id   TEXT NOT NULL DEFAULT '',
    updated_at  INTEGER NOT NULL DEFAULT 0,
    product_id  INTEGER NOT NULL,
    qty_base    REAL NOT NULL,
    kind        TEXT NOT NULL,
    ref_table   TEXT NULL,
    ref_id      INTEGER NULL,
    rate        REAL NULL,
    notes       TEXT NOT NULL DEFAULT '',
    occurred_at INTEGER NOT NULL
);
CREATE INDEX idx_move_product ON stock_moves (product_id);
CREATE INDEX idx_move_ref ON stock_moves (ref_table, ref_id);

CREATE TABLE expenses (
    id           INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    sync_id      TEXT NOT NULL UNIQUE,
    device_id    TEXT NOT NULL DEFAULT '',
    updated_at   INTEGER NOT NULL DEFAULT 0,
    occurred_at  INTEGER NOT NULL,
    category_id  INTEGER NULL,
    party_id     INTEGER NULL,
    amount       REAL NOT NULL,
    payment_mode TEXT NOT NULL DEFAULT 'cash',
    note         TEXT NOT NULL DEFAULT ''
);

-- Money collected against a bill after it was written.
CREATE TABLE payments (
    id           INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    sync_id      TEXT NOT NULL UNIQUE,
    device_id    TEXT NOT NULL DEFAULT '',
    updated_at   INTEGER NOT NULL DEFAULT 0,
    sale_id      INTEGER NULL,
    party_id     INTEGER NULL,
    amount       REAL NOT NULL,
    payment_mode TEXT NOT NULL DEFAULT 'cash',
    occurred_at  INTEGER NOT NULL,
    note         TEXT NOT NULL DEFAULT ''
);
