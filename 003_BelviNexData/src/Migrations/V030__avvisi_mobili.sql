-- V030 mobile alerts (read by MobilePushStore: the /api/v1/mobile/events inbox and ApplePushService).
-- One mobile_events row per alert kind MobilePushStore.Allowed knows: a till sale, a new repair,
-- a repair status change, a product whose stock at a site runs out. Imported records (Danea) are
-- not announced: only rows written by the application carry source 'belvinex-desktop'.

CREATE TRIGGER mobile_events_sale AFTER INSERT ON sales
WHEN NEW.source = 'belvinex-desktop'
BEGIN
    INSERT INTO mobile_events(kind, entity_id, site_code, at) VALUES ('sale', NEW.id, NEW.site_code, NEW.created_at);
END;

CREATE TRIGGER mobile_events_repair_new AFTER INSERT ON repairs
WHEN NEW.source = 'belvinex-desktop'
BEGIN
    INSERT INTO mobile_events(kind, entity_id, site_code, at) VALUES ('repair_new', NEW.id, NEW.site_code, NEW.created_at);
END;

CREATE TRIGGER mobile_events_repair_status AFTER UPDATE OF status ON repairs
WHEN NEW.status <> OLD.status
BEGIN
    INSERT INTO mobile_events(kind, entity_id, site_code, at)
    VALUES ('repair_status', NEW.id, COALESCE(NEW.current_site_code, NEW.site_code), COALESCE(NEW.updated_at, strftime('%Y-%m-%dT%H:%M:%SZ', 'now')));
END;

CREATE TRIGGER mobile_events_stock_empty AFTER UPDATE OF quantity ON stock_levels
WHEN OLD.quantity > 0 AND NEW.quantity <= 0
BEGIN
    INSERT INTO mobile_events(kind, entity_id, site_code, at)
    VALUES ('stock_empty', NEW.product_id, NEW.site_code, COALESCE(NEW.updated_at, strftime('%Y-%m-%dT%H:%M:%SZ', 'now')));
END;
